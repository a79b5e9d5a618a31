/*
 * Three dispatcher priorities; ApplicationIdle is zero and Normal is two.
 */
namespace System.Windows.Threading;

public enum DispatcherPriority
{
    ApplicationIdle,
    Background,
    Normal,
}
