/*
 * Renders views of the scene or of a single texture to GPU render textures and writes them out as
 * PNG bytes through DumpWriter. Capture places a temporary camera and renders it once.
 * CaptureTexture copies a texture into a temporary render texture. Both then read the pixels back
 * through Png.
 */
using System.IO;
using UnityEngine;

namespace HumanoidSoldier.Dev
{
    // GPU renders of what the scene actually draws, saved as PNG files.
    internal static class Screenshots
    {
        private const int Width = 960;
        private const int Height = 1080;
        private const float FieldOfView = 40f;
        private const float Distance = 3f;
        private const float EyeHeight = 1.0f;

        // All captures of one session share one folder.
        private static readonly string RunFolder = Path.Combine(
            "shots", System.DateTime.Now.ToString("yyyyMMdd_HHmmss"));

        // The subject seen head on and from the side.
        public static void CaptureSubject(string name, Vector3 target, float groundHeight, Vector3 facing)
        {
            // Facing is flattened to the horizontal plane so the cameras stay level. For example,
            // facing (0,0,1), target (2,1.2,5) and ground 0 put the eye at (2,1,5), the front
            // camera at (2,1,8), and, since up cross forward is (1,0,0), the side camera at
            // (5,1,5).
            Vector3 front = Vector3.ProjectOnPlane(facing, Vector3.up).normalized;
            Vector3 side = Vector3.Cross(Vector3.up, front);
            Vector3 eye = new Vector3(target.x, groundHeight + EyeHeight, target.z);
            Capture(Path.Combine(RunFolder, name + "_front.png"), eye + front * Distance, target);
            Capture(Path.Combine(RunFolder, name + "_side.png"), eye + side * Distance, target);
        }

        private static void Capture(string fileName, Vector3 position, Vector3 lookAt)
        {
            GameObject camera = new GameObject("HumanoidSoldier_ScreenshotCamera");
            Camera c = camera.AddComponent<Camera>();
            // Render as a plain, non-stereo camera.
            c.stereoTargetEye = StereoTargetEyeMask.None;
            c.fieldOfView = FieldOfView;
            c.nearClipPlane = 0.05f;
            c.transform.position = position;
            c.transform.rotation = Quaternion.LookRotation(lookAt - position);

            // A 24-bit depth buffer is requested so geometry is depth-sorted correctly in the
            // render.
            RenderTexture target = new RenderTexture(Width, Height, 24);
            c.targetTexture = target;
            c.Render();
            DumpWriter.Write(fileName, Png(target, TextureFormat.RGB24));

            // The camera is detached from the texture before both are destroyed, so it never
            // refers to a released render texture.
            c.targetTexture = null;
            Object.Destroy(target);
            Object.Destroy(camera);
        }

        public static void CaptureTexture(string fileName, Texture texture)
        {
            // Blitting into a render texture lets the texture be read back through ReadPixels,
            // which reads from a render texture rather than from the texture itself. RGBA32 keeps
            // alpha in the PNG.
            RenderTexture target = RenderTexture.GetTemporary(texture.width, texture.height, 0);
            Graphics.Blit(texture, target);
            DumpWriter.Write(fileName, Png(target, TextureFormat.RGBA32));
            RenderTexture.ReleaseTemporary(target);
        }

        private static byte[] Png(RenderTexture target, TextureFormat format)
        {
            // ReadPixels reads whichever render texture is active, so the target is made active
            // and the previous one restored, leaving other rendering unaffected.
            RenderTexture previous = RenderTexture.active;
            RenderTexture.active = target;
            Texture2D texture = new Texture2D(target.width, target.height, format, false);
            texture.ReadPixels(new Rect(0, 0, target.width, target.height), 0, 0);
            RenderTexture.active = previous;

            byte[] bytes = texture.EncodeToPNG();
            // The readback texture is destroyed once the bytes exist, so repeated captures do not
            // keep textures alive.
            Object.Destroy(texture);
            return bytes;
        }
    }
}
