/*
 * Holds a contaminant's numeric ID and name for IIdClass, set by the constructor and writable
 * afterwards.
 */
using Rocks.Utils.Interfaces;

namespace Rocks.ViewModels.Models;
public class Contaminante : IIdClass
{
    public Contaminante(int id, string nome)
    {
        this.ID = id;
        this.Nome = nome;
    }
    public int ID { get; set; }
    public string Nome { get; set; }
}
