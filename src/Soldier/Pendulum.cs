using UnityEngine;

namespace HumanoidSoldier.Soldier
{
    // Carried gear on a swinging fit: the arm from the bone to the mass's tip
    // swings under gravity, optionally pulled back toward the bone's own arm
    // by a stiffness, and damped.
    internal class Pendulum
    {
        private const float Gravity = 9.81f;
        private const float Damping = 3f;

        private bool _swinging;
        private Vector3 _direction;   // unit arm, root towards tip
        private Vector3 _velocity;    // rate of change of the arm
        private Quaternion _rotation; // resulting orientation

        public void Reset()
        {
            _swinging = false;
        }

        // The bone's orientation for this frame. `tip` is the mass's centre in
        // world space. With stiffness the swing is taken relative to the bone's
        // current rotation, without it the last result keeps turning.
        public Quaternion Swing(Transform bone, Vector3 tip, float deltaTime, float stiffness)
        {
            var root = bone.position;
            var offset = tip - root;
            var radius = offset.magnitude;
            // A tip within 1 mm of the bone gives no arm. The bone's rotation is returned and the
            // state is left untouched.
            if (radius < 1e-3f) return bone.rotation;
            var arm = offset / radius;

            // The first call after Reset starts at rest along the bone's current arm.
            if (!_swinging)
            {
                _swinging = true;
                _direction = arm;
                _velocity = Vector3.zero;
                _rotation = bone.rotation;
            }

            var old = _direction;
            // Gravity over radius slows longer arms. Stiffness pulls toward the bone's own arm.
            // Projecting onto the plane keeps the push perpendicular to the arm, so it only turns
            // it. Damping acts on velocity at 3 per second.
            var acceleration = Vector3.ProjectOnPlane(
                (Vector3.down * Gravity / radius) + ((arm - _direction) * stiffness), _direction)
                - _velocity * Damping;

            _velocity += acceleration * deltaTime;
            // Renormalising keeps the arm unit length. The next line drops any velocity along the
            // new arm.
            _direction = (_direction + (_velocity * deltaTime)).normalized;
            _velocity = Vector3.ProjectOnPlane(_velocity, _direction);

            // With stiffness the result is absolute from the bone's rotation. Without it, each
            // step's turn is added to the last result.
            if (stiffness > 0f)
                _rotation = Quaternion.FromToRotation(arm, _direction) * bone.rotation;
            else
                _rotation = Quaternion.FromToRotation(old, _direction) * _rotation;
            return _rotation;
        }
    }
}
