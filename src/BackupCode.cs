/*
 * Declares an empty class with no members or behaviour.
 */
namespace Fractal
{
    class BackupCode
    {
    }
}
