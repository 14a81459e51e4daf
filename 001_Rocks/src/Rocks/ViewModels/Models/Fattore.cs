/*
 * Models a simple ID-plus-description record that satisfies IIdClass.
 */
using Rocks.Utils.Interfaces;

namespace Rocks.ViewModels.Models;
public class Fattore : IIdClass
{
    /// <summary>
    /// Leaves ID at zero and Descrizione null.
    /// </summary>
    public Fattore()
    {
        
    }

    public Fattore(int id, string descrizione)
    {
        this.ID = id;
        this.Descrizione = descrizione;
    }
    public int ID { get; set; }
    public string Descrizione { get; set; }
}
