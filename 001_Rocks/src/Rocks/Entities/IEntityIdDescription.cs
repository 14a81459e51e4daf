/*
 * Contract for entities exposing an integer ID plus full and short descriptions.
 */
namespace Rocks.Entities
{
    public interface IEntityIdDescription
    {
        int ID { get; set; }
        string Descrizione { get; set; }
        string DescrizioneShort { get; set; }
    }
}
