// Stand-in for UnityEngine (the engine, which cannot be had here): the camera (a plain top-down
// orthographic view), the legacy Input class and the Input System's mouse.
namespace UnityEngine
{
    public class Camera : Behaviour
    {
        private static Camera chosen;

        // The camera set here if it is live and enabled, else the first such camera created.
        public static Camera main
        {
            get
            {
                if (chosen != null && chosen.InPlay && chosen.enabled) return chosen;
                return (Camera)Live.Find(o => o is Camera camera && camera.InPlay && camera.enabled);
            }
            set => chosen = value;
        }

        // Looks straight down; 20 pixels to a yard, the screen centre (960, 540) under the camera.
        public Ray ScreenPointToRay(Vector3 pos)
        {
            Vector3 c = transform.position;
            return new Ray(new Vector3(c.x + (pos.x - 960f) / 20f, c.y, c.z + (pos.y - 540f) / 20f), Vector3.down);
        }

        // The inverse of ScreenPointToRay; z is the distance below the camera.
        public Vector3 WorldToScreenPoint(Vector3 position)
        {
            Vector3 c = transform.position;
            return new Vector3((position.x - c.x) * 20f + 960f, (position.z - c.z) * 20f + 540f, c.y - position.y);
        }
    }

    public static class Input
    {
        public static Vector3 mousePosition => InputSystem.Mouse.current.position.ReadValue();
    }
}

namespace UnityEngine.InputSystem
{
    public class Mouse
    {
        // The one mouse; never null.
        public static Mouse current { get; } = new Mouse();

        public Vector2Control position { get; } = new Vector2Control();
    }

    public class Vector2Control
    {
        private Vector2 value;

        public Vector2 ReadValue() => value;

        // Stand-in only: moves the pointer.
        public void Write(Vector2 value) => this.value = value;
    }
}
