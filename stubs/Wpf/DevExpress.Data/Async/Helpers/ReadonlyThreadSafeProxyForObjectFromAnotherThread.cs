// Stand-in for DevExpress.Data.Async.Helpers.ReadonlyThreadSafeProxyForObjectFromAnotherThread (DevExpress Data): the
// row a grid shows for an instant-feedback source, holding the entity it was read from.
namespace DevExpress.Data.Async.Helpers
{
    public class ReadonlyThreadSafeProxyForObjectFromAnotherThread
    {
        public ReadonlyThreadSafeProxyForObjectFromAnotherThread(object originalRow)
        {
            OriginalRow = originalRow;
        }

        public object OriginalRow { get; }
    }
}
