/*
 * Two window activation modes; Basic is 0 and so the default.
 */
namespace VelviNex.Shared.Runtime;

public enum WindowActivationMode
{
    Basic = 0,
    Aggressive = 1
}
