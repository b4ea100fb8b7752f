/*
 * Empty class with no members or behaviour of its own.
 */
namespace Models.Resources
{
    public class SharedResource
    {
    }
}
