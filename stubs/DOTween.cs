// Stand-in for DOTween (DG.Tweening): a rotation tween on a Transform, advanced each frame by the engine stand-in.
using System.Collections.Generic;
using UnityEngine;

namespace DG.Tweening
{
    /// <summary>
    /// Rotation tweens kept in one static list that Engine.Step advances by each frame's real delta
    /// time. Unlike DOTween, which can also play a loop as a yoyo or an increment, SetLoops ignores
    /// the loop type, so every loop restarts from the start angles. A loop count of -1 runs until
    /// Kill.
    /// </summary>
    public enum RotateMode
    {
        LocalAxisAdd
    }

    public enum LoopType
    {
        Restart
    }

    public enum Ease
    {
        Linear,
        InQuart
    }

    public class Tweener
    {
        private static readonly List<Tweener> mActive = new();

        private readonly Transform mTarget;
        private readonly Vector3 mStart;
        private readonly Vector3 mBy;
        private readonly float mDuration;
        private float mElapsed;
        private int mLoops = 1;
        private Ease mEase = Ease.Linear;

        internal Tweener(Transform iTarget, Vector3 iBy, float iDuration)
        {
            mTarget = iTarget;
            mStart = iTarget.localEulerAngles;
            mBy = iBy;
            mDuration = iDuration;
            mActive.Add(this);
        }

        // -1 loops forever; each loop restarts from the start
        public Tweener SetLoops(int iLoops, LoopType iLoopType)
        {
            mLoops = iLoops;
            return this;
        }

        public Tweener SetEase(Ease iEase)
        {
            mEase = iEase;
            return this;
        }

        public void Kill()
        {
            mActive.Remove(this);
        }

        internal static void UpdateAll(float iDeltaTime)
        {
            foreach (var aTween in mActive.ToArray())
            {
                aTween.Update(iDeltaTime);
            }
        }

        private void Update(float iDeltaTime)
        {
            mElapsed += iDeltaTime;
            var aPosition = mElapsed / mDuration;

            if (mLoops >= 0 && aPosition >= mLoops)
            {
                Apply(1f);
                Kill();
                return;
            }

            Apply(aPosition % 1f);
        }

        private void Apply(float iPosition)
        {
            var aEased = mEase == Ease.InQuart ? iPosition * iPosition * iPosition * iPosition : iPosition;
            mTarget.localEulerAngles = new Vector3(mStart.x + mBy.x * aEased, mStart.y + mBy.y * aEased, mStart.z + mBy.z * aEased);
        }
    }

    public static class ShortcutExtensions
    {
        public static Tweener DOLocalRotate(this Transform iTarget, Vector3 iEndValue, float iDuration, RotateMode iMode)
        {
            return new Tweener(iTarget, iEndValue, iDuration);
        }
    }
}
