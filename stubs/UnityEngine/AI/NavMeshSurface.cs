// Stand-in for Unity.AI.Navigation.NavMeshSurface: the baked surface's agent type.
namespace Unity.AI.Navigation
{
    public partial class NavMeshSurface : UnityEngine.MonoBehaviour
    {
        public int agentTypeID;
    }
}
