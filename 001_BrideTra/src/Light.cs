/*
 * Lists the four colour levels a status light can take.
 */
namespace BrideTra
{
    public enum Light
    {
        Gray,
        Green,
        Yellow,
        Red
    }
}
