/*
 * Turns the current touchscreen state into twin-stick input each frame: a floating joystick
 * anchored where a finger first lands in its zone, a held fire button and a one-frame dash tap.
 * Update must run once per frame; it remembers across frames which touch id owns the stick and
 * which owns fire, and Movement, FireHeld and DashPressed reflect the latest call.
 */
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.Controls;

namespace ArchBattle
{
    public sealed class ArenaTouchController
    {
        /// <summary>
        /// Offset length, in design units, that gives full deflection; also the farthest the drawn
        /// handle moves from the joystick origin.
        /// </summary>
        private const float JoystickRadius = 72f;
        /// <summary>
        /// Touch ids owning the stick and the fire button; -1 means unowned.
        /// </summary>
        private int joystickFinger = -1;
        private int fireFinger = -1;
        private Vector2 joystickOrigin;

        public Vector2 Movement { get; private set; }

        public bool FireHeld { get; private set; }
        public bool DashPressed { get; private set; }

        public Vector2 JoystickOrigin => joystickOrigin;

        public Vector2 HandlePosition => joystickOrigin + Movement * JoystickRadius;

        public void Reset()
        {
            joystickFinger = fireFinger = -1;
            Movement = Vector2.zero;
            FireHeld = false;
            DashPressed = false;
        }

        /// <summary>
        /// Scales a finger offset so JoystickRadius maps to length 1 and caps longer offsets: (36,
        /// 0) gives (0.5, 0), while (144, 0) gives (2, 0), clamped to (1, 0).
        /// </summary>
        public static Vector2 MovementFromDesignDelta(Vector2 delta)
        {
            return Vector2.ClampMagnitude(delta / JoystickRadius, 1f);
        }

        public void Update(Rect joystickZone, Rect fireZone,
            System.Func<Vector2, Vector2> screenToDesign, Rect dashZone = default)
        {
            // Dash is a pulse: it is cleared on every call and set again only by a new touch in
            // the dash zone.
            DashPressed = false;
            var touch = Touchscreen.current;
            if (touch == null)
            {
                Reset();
                return;
            }

            bool joystickSeen = false;
            bool fireSeen = false;
            foreach (TouchControl finger in touch.touches)
            {
                var phase = finger.phase.ReadValue();
                // Skips idle touch slots but still visits ended or canceled touches, so their
                // release frees the control they own.
                if (!finger.press.isPressed
                    && phase != UnityEngine.InputSystem.TouchPhase.Ended
                    && phase != UnityEngine.InputSystem.TouchPhase.Canceled) continue;

                int id = finger.touchId.ReadValue();
                var design = screenToDesign(finger.position.ReadValue());

                if (phase == UnityEngine.InputSystem.TouchPhase.Began)
                {
                    // Dash is tested first and the touch is then skipped, so a dash tap claims
                    // neither the stick nor fire.
                    if (dashZone.Contains(design))
                    {
                        DashPressed = true;
                        continue;
                    }
                    if (joystickFinger < 0 && joystickZone.Contains(design))
                    {
                        joystickFinger = id;
                        joystickOrigin = design;
                    }
                    else if (fireFinger < 0 && fireZone.Contains(design))
                    {
                        fireFinger = id;
                    }
                }

                if (id == joystickFinger)
                {
                    if (phase == UnityEngine.InputSystem.TouchPhase.Ended || phase == UnityEngine.InputSystem.TouchPhase.Canceled)
                    {
                        joystickFinger = -1;
                        Movement = Vector2.zero;
                    }
                    else
                    {
                        joystickSeen = true;
                        Vector2 delta = design - joystickOrigin;
                        Movement = MovementFromDesignDelta(delta);
                    }
                }
                if (id == fireFinger)
                {
                    if (phase == UnityEngine.InputSystem.TouchPhase.Ended || phase == UnityEngine.InputSystem.TouchPhase.Canceled)
                        fireFinger = -1;
                    else
                        fireSeen = true;
                }
            }

            // An owner that did not appear this frame, for example because its release was never
            // seen, is dropped so the stick recenters instead of sticking.
            if (joystickFinger >= 0 && !joystickSeen)
            {
                joystickFinger = -1;
                Movement = Vector2.zero;
            }
            if (fireFinger >= 0 && !fireSeen) fireFinger = -1;
            FireHeld = fireFinger >= 0;
        }
    }
}
