/*
 * Names the two ways of reaching the terminal, Lan and Serial.
 */
namespace PcPosDll
{
    public enum PcPosConnectionType
    {
        Lan,
        Serial
    }
}
