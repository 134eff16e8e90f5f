// Stand-in for Mirror, the game's networking: which copy of a player this machine controls, and its network id.
namespace Mirror
{
    public class NetworkBehaviour : UnityEngine.MonoBehaviour
    {
        public bool isLocalPlayer { get; set; }
        public uint netId { get; set; }
    }
}
