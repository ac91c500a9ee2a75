// Stand-in for the game's platform layer (Splatform); the plugin imports the namespace only.
namespace Splatform
{
    public enum PlatformKind { Steam }
}
