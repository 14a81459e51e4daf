// Stand-in for DevExpress.Mvvm.DataAnnotations.CommandAttribute (DevExpress MVVM Framework): marks a view-model method
// that a view calls as a command.
namespace DevExpress.Mvvm.DataAnnotations
{
    [AttributeUsage(AttributeTargets.Method)]
    public class CommandAttribute : Attribute
    {
    }
}
