/*
 * The player's bones that WingsVisual uses, found by the rig's bone names under the visual: the
 * chest (Pin and the flap effects) and the legs (UpdateLegs). A missing leg is left out.
 */
using System.Linq;
using UnityEngine;

namespace Wings
{
	internal sealed partial class WingsVisual
	{
		private const string ChestBone = "Spine2";
		private static readonly string[] LegBones = { "LeftUpLeg", "LeftLeg", "RightUpLeg", "RightLeg" };

		private void FindPlayerBones()
		{
			_chest = FindDeep(_visual, ChestBone);
			_legs = LegBones.Select(n => FindDeep(_visual, n)).Where(b => b != null).ToArray();
			_legPose = new Quaternion[_legs.Length];
		}
	}
}
