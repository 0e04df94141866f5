/*
 * Groups four floats copied from a piece's vanilla material properties; the ZDO support writer
 * uses MaxSupport minus MinSupport as its change window and MinSupport as its threshold.
 */
namespace TelmeVia.Core
{
    internal struct MaterialProfile
    {
        internal float MaxSupport;
        internal float MinSupport;
        internal float HorizontalLossPerMeter;
        internal float VerticalLossPerMeter;

        internal MaterialProfile(float maxSupport, float minSupport, float horizontalLossPerMeter, float verticalLossPerMeter)
        {
            MaxSupport = maxSupport;
            MinSupport = minSupport;
            HorizontalLossPerMeter = horizontalLossPerMeter;
            VerticalLossPerMeter = verticalLossPerMeter;
        }
    }
}
