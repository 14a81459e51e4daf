/*
 * Contract for a component that receives exceptions to handle them.
 */
using System;

namespace Rocks.Utils
{
    public interface IErrorHandler
    {
        void HandleError(Exception ex);
    }
}
