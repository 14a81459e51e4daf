/*
 * Holds a contaminant class: a numeric ID and a name, which satisfy IIdClass, and a nullable flag
 * IsAutoSelectContaminante, all set by the constructor and writable afterwards.
 */
using Rocks.Utils.Interfaces;

namespace Rocks.ViewModels.Models;
public class ClasseContaminante : IIdClass
{
    public ClasseContaminante(int id, string nome, bool? isAutoSelectContaminante)
    {
        this.ID = id;
        this.Nome = nome;
        this.IsAutoSelectContaminante = isAutoSelectContaminante;
    }
    public int ID { get; set; }
    public string Nome { get; set; }
    public bool? IsAutoSelectContaminante { get; set; }
}
