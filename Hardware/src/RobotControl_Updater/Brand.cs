/*
 * Declares a two-value enumeration, with no other members or logic.
 */
namespace RobotControl_Updater
{
    /// <summary>
    /// With no explicit values, the first member is 0 and the second is 1, so reordering them
    /// changes stored or compared numbers.
    /// </summary>
    enum Brand { BELBEFEN, TALSANIA };
}
