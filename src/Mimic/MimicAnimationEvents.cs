/*
 * Receives the mimic's animation events, which Unity invokes by method name on this GameObject,
 * and passes the three footstep weights on to the assigned MimicFootsteps, each call wrapped in
 * MimicGuard.Run under the "step" label.
 */
using UnityEngine;

namespace evderix.Mimic
{
    /// <summary>
    /// Animation event receiver: footsteps go to the mimic's footsteps.
    /// </summary>
    internal sealed class MimicAnimationEvents : MonoBehaviour
    {
        public MimicFootsteps Footsteps { get; set; }

        public void FootstepLight() => Step(Materials.SoundType.Light);
        public void FootstepMedium() => Step(Materials.SoundType.Medium);
        public void FootstepHeavy() => Step(Materials.SoundType.Heavy);

        void Step(Materials.SoundType type)
        {
            // The property is read once into a local, so the lambda calls the same instance that
            // was checked for null.
            MimicFootsteps footsteps = Footsteps;
            // With no footsteps assigned, the step is dropped.
            if (footsteps == null) return;
            MimicGuard.Run("step", () => footsteps.FromAnimation(type));
        }

        // Other events the animation clips fire; nothing needs them.
        public void RightFootUp() { }
        public void RightFootUpSlow() { }
        public void RightFootDown() { }
        public void RightFootDownSlow() { }
        public void LeftFootUp() { }
        public void LeftFootUpSlow() { }
        public void LeftFootDown() { }
        public void LeftFootDownSlow() { }

        public void StandToCrouch() { }
        public void CrouchToStand() { }
        public void CrouchToCrawl() { }
        public void CrawlToCrouch() { }

        public void JumpImpulse() { }
    }
}
