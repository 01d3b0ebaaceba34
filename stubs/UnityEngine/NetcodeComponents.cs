// Stand-in for Unity.Netcode.Components: the networked transform and animator components (nothing to sync here).
namespace Unity.Netcode.Components
{
    public class NetworkTransform : NetworkBehaviour { }
    public class NetworkAnimator : NetworkBehaviour { }
}
