// Stands in for the game's data blocks: player movement speeds, enemy balancing and weapon recoil.
using Il2CppInterop.Runtime.InteropTypes;

namespace GameData;

public partial class PlayerDataBlock
{
    public float walkMoveSpeed = 3f;
    public float runMoveSpeed = 6f;
}

public partial class EnemyBalancingDataBlock
{
    public bool CanBePushed = true;
}

// Degrees the view kicks up and sideways with each shot.
public partial class RecoilDataBlock : Il2CppObjectBase
{
    public float verticalKick = 0.6f;
    public float horizontalKick = 0.2f;
}
