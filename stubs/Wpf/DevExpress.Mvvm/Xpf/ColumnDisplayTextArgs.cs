// Stand-in for DevExpress.Mvvm.Xpf.ColumnDisplayTextArgs (DevExpress grid MVVM arguments): the cell a view asks the
// view model to write the display text for.
namespace DevExpress.Mvvm.Xpf
{
    public class ColumnDisplayTextArgs
    {
        public ColumnDisplayTextArgs(string fieldName, object value)
        {
            FieldName = fieldName;
            Value = value;
            DisplayText = value?.ToString() ?? "";
        }

        public string FieldName { get; }
        public object Value { get; }
        public string DisplayText { get; set; }
    }
}
