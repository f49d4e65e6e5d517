namespace MELLEBEX;

public sealed partial class HidProtocolService
{
    public HidProtocolService()
    {
    }
}
