// Stand-in for Unity's UnityEngine.AI: there is no navmesh here, so nothing samples onto one.
namespace UnityEngine.AI
{
    public struct NavMeshHit
    {
        public Vector3 position;
    }

    public static class NavMesh
    {
        public static bool SamplePosition(Vector3 sourcePosition, out NavMeshHit hit, float maxDistance, int areaMask)
        {
            hit = new NavMeshHit { position = sourcePosition };
            return false;
        }
    }

    public class NavMeshAgent : Behaviour
    {
        public float radius = 0.5f;
        public float height = 2f;
        public float baseOffset;
        public bool isOnNavMesh { get { return false; } }
    }
}
