using System.Collections.Generic;
using UnityEngine;

namespace DeskSwarm
{
    /// <summary>
    /// The game tracks the areas a player is in through trigger volumes. Flying moves a seated
    /// player away without the game seeing them leave, so on standing up every area they were
    /// in when they sat down, and are no longer in, is told the player has left it.
    /// </summary>
    internal static class AreaExits
    {
        /// The areas under a player's body at a position: trigger volumes their capsule
        /// overlaps, other players' excepted.
        public static HashSet<Collider> At(PlayerFocusController me, Vector3 position)
        {
            HashSet<Collider> found = new HashSet<Collider>();
            CharacterController controller = me.GetComponent<CharacterController>();
            if (controller == null)
            {
                return found;
            }

            float radius = controller.radius;
            Vector3 centre = position + controller.center;
            // The capsule's end-sphere centres lie height/2 − radius from the centre. Height 2 and
            // radius 0.5 give ±0.5. A capsule shorter than its width becomes a sphere.
            float half = Mathf.Max(0f, controller.height / 2f - radius);
            Collider[] hits = Physics.OverlapCapsule(
                centre + Vector3.up * half, centre - Vector3.up * half, radius,
                ~0, QueryTriggerInteraction.Collide);
            foreach (Collider hit in hits)
            {
                // Other players' colliders are left out, so they are never counted as areas.
                if (hit.isTrigger && hit.GetComponentInParent<PlayerController>() == null)
                {
                    found.Add(hit);
                }
            }

            return found;
        }

        /// <summary>
        /// Tell the game the player has left each of these areas that they are no longer in.
        /// </summary>
        public static void LeaveOld(PlayerFocusController me, HashSet<Collider> before)
        {
            if (before == null || before.Count == 0)
            {
                return;
            }

            // Areas the player still overlaps where they stand now are not left.
            HashSet<Collider> now = At(me, me.transform.position);
            CharacterController controller = me.GetComponent<CharacterController>();
            PlayerAreaChecker checker = me.GetComponent<PlayerAreaChecker>()
                ?? me.GetComponentInChildren<PlayerAreaChecker>();

            int left = 0;
            foreach (Collider area in before)
            {
                // An area destroyed since sitting down is skipped.
                if (area == null || now.Contains(area))
                {
                    continue;
                }

                if (checker != null)
                {
                    // Both sides are told, the way a trigger exit reaches both objects: the
                    // checker gets the area, and the area gets the controller. Neither needs a
                    // receiver.
                    checker.gameObject.SendMessage("OnTriggerExit", area, SendMessageOptions.DontRequireReceiver);
                }

                if (controller != null)
                {
                    area.gameObject.SendMessage("OnTriggerExit", controller, SendMessageOptions.DontRequireReceiver);
                }

                left++;
                if (Plugin.Settings.DebugLog.Value)
                {
                    Plugin.Log.LogInfo("Left the area " + area.name + " after flying away from it.");
                }
            }

            if (left > 0)
            {
                Plugin.Log.LogInfo(
                    "Stood up away from where you sat down, so told the game you left " + left + " area(s) there.");
            }
        }
    }
}
