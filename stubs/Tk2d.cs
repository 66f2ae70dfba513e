// Stand-in for tk2d (2D Toolkit): sprites, animation clips, the animation library with its private
// clip-name lookup, and an animator that "plays" a clip for a few frame steps.
using System;
using System.Collections.Generic;
using UnityEngine;

[Serializable]
public class tk2dSpriteAnimationClip
{
    public string name;

    public tk2dSpriteAnimationClip(string name) => this.name = name;
}

public class tk2dSpriteAnimation : MonoBehaviour
{
    public tk2dSpriteAnimationClip[] clips;
    private Dictionary<string, AnimationInfo> lookup;
    private bool isValid;

    private class AnimationInfo
    {
        public tk2dSpriteAnimationClip clip;
    }

    // Rebuilds the lookup only while it is marked invalid; the first clip of a name wins.
    public void ValidateLookup()
    {
        if (isValid) return;
        lookup = new Dictionary<string, AnimationInfo>();
        for (int i = 0; clips != null && i < clips.Length; i++)
        {
            if (!string.IsNullOrEmpty(clips[i]?.name)) lookup.TryAdd(clips[i].name, new AnimationInfo { clip = clips[i] });
        }
        isValid = true;
    }

    public tk2dSpriteAnimationClip GetClipByName(string name)
    {
        ValidateLookup();
        return !string.IsNullOrEmpty(name) && lookup.TryGetValue(name, out AnimationInfo info) ? info.clip : null;
    }
}

public class tk2dSprite : Component
{
    public Color color = Color.white;
}

public class tk2dSpriteAnimator : MonoBehaviour
{
    public tk2dSpriteAnimation Library;
    private int _framesLeft;

    public bool Playing { get; private set; }
    public tk2dSpriteAnimationClip CurrentClip { get; private set; }

    // Plays for 3 frame steps (clips have no frames here).
    public void Play(string clipName)
    {
        CurrentClip = Library != null ? Library.GetClipByName(clipName) : null;
        Playing = CurrentClip != null;
        _framesLeft = 3;
    }

    private void Update()
    {
        if (Playing && --_framesLeft <= 0) Playing = false;
    }
}
