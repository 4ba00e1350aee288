/*
 * Adds a hit reaction on top of the animated spine. Kick turns a hit into an angular velocity
 * spread over five spine-to-head bones, and Apply, given the frame time, springs each bone's
 * accumulated angle back to zero while turning the bone from its current rotation.
 */
using UnityEngine;

namespace HumanoidSoldier.Soldier
{
  internal class SoldierFlinch
  {
    private static readonly string[] Spine = { "spine_01", "spine_02", "spine_03", "neck_01", "head" };
    /// <summary>
    /// Each bone's share of a kick, in Spine order; a bone's turn carries its children, so the
    /// head's total turn adds its own and its parents' shares.
    /// </summary>
    private static readonly float[] SpineShares = { 0.25f, 0.30f, 0.30f, 0.10f, 0.10f };
    private static readonly float[] HeadShares = { 0f, 0f, 0.10f, 0.30f, 0.80f };

    private readonly Transform[] _bones;
    private readonly Transform _pelvis;
    private readonly Vector3[] _angles;
    private readonly Vector3[] _speeds;

    public SoldierFlinch(System.Collections.Generic.Dictionary<string, Transform> bones)
    {
      _bones = new Transform[Spine.Length];
      for (int b = 0; b < Spine.Length; b++) _bones[b] = bones[Spine[b]];
      _pelvis = bones["pelvis"];
      _angles = new Vector3[Spine.Length];
      _speeds = new Vector3[Spine.Length];
    }

    // A hit turns the trunk about the pelvis, or the head about the neck, away from where it struck.
    public void Kick(Vector3 point, Vector3 direction, float strength, bool head)
    {
      // Bone 3 is neck_01, the pivot for head hits.
      Vector3 root = head ? _bones[3].position : _pelvis.position;
      // The hit's torque about the pivot; a hit whose line passes through the pivot yields almost
      // none and is ignored.
      Vector3 moment = Vector3.Cross(point - root, direction);
      if (moment.sqrMagnitude < 0.000001f) return;
      float[] shares = head ? HeadShares : SpineShares;
      Vector3 kick = moment.normalized * strength * SoldierSettings.FlinchKick.Value;
      for (int b = 0; b < _bones.Length; b++) _speeds[b] += kick * shares[b];
    }

    // A critically damped spring per bone back to the animation pose.
    public void Apply(float deltaTime)
    {
      float stiffness = SoldierSettings.FlinchStiffness.Value;
      // Critical damping for unit inertia: stiffness 100 gives damping 20, returning as fast as
      // possible without overshoot.
      float damping = 2f * Mathf.Sqrt(stiffness);
      for (int b = 0; b < _bones.Length; b++)
      {
        _speeds[b] += (-stiffness * _angles[b] - damping * _speeds[b]) * deltaTime;
        _angles[b] += _speeds[b] * deltaTime;
        float angle = _angles[b].magnitude;
        // Angles hold a world-space axis times radians, applied on top of the bone's current world
        // rotation.
        if (angle > 0.0001f) _bones[b].rotation = Quaternion.AngleAxis(angle * Mathf.Rad2Deg, _angles[b] / angle) * _bones[b].rotation;
      }
    }
  }
}
