/*
 * Contract for any type identified by a settable integer ID.
 */
namespace Rocks.Utils.Interfaces
{
    public interface IIdClass
    {
        int ID { get; set; }
    }
}
