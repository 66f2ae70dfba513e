/*
 * Forces a tk2dSpriteAnimation library to rebuild its clip lookup. Refresh uses reflection to
 * replace the private lookup dictionary with a new, empty one and to clear the isValid flag. It
 * then calls ValidateLookup, so the library fills the table again from its current clips. Any
 * reflected member that cannot be found is skipped without error.
 */
using System;
using System.Collections;
using System.Reflection;
using UnityEngine;

namespace CrestComposition;

public static class AnimationLibraryLookup
{
    private static readonly FieldInfo? _animLookupField =
        typeof(tk2dSpriteAnimation).GetField(
            "lookup",
            InstanceFieldFlags);

    private static readonly FieldInfo? _animIsValidField =
        typeof(tk2dSpriteAnimation).GetField(
            "isValid",
            InstanceFieldFlags);

    private static readonly Type? _animInfoType =
        typeof(tk2dSpriteAnimation).GetNestedType(
            "AnimationInfo",
            BindingFlags.NonPublic);

    /// <summary>
    /// Being a const, this is a compile-time constant, so the static field initializers above can
    /// use it even though it is declared after them.
    /// </summary>
    private const BindingFlags InstanceFieldFlags =
        BindingFlags.Public |
        BindingFlags.NonPublic |
        BindingFlags.Instance;

    public static void Refresh(tk2dSpriteAnimation? animLib)
    {
        if (animLib == null)
        {
            return;
        }

        // Reset the dictionary and validity flag first so every clip gets
        // a fresh entry on this refresh pass.
        if (_animLookupField != null && _animInfoType != null)
        {
            // The dictionary type is built at runtime because its value type is a non-public
            // nested type that cannot be named in code.
            Type dictType = typeof(System.Collections.Generic.Dictionary<,>)
                .MakeGenericType(typeof(string), _animInfoType);
            object? newDict = Activator.CreateInstance(dictType);
            if (newDict is IDictionary dictInstance)
            {
                _animLookupField.SetValue(animLib, dictInstance);
            }
        }

        if (_animIsValidField != null)
        {
            _animIsValidField.SetValue(animLib, false);
        }

        animLib.ValidateLookup();
    }
}
