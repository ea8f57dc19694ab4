/*
 * Delivers a DataItem or an Exception to a caller-supplied callback.
 */
using System;

namespace MetroPlayOutServer.Model
{
    public interface IDataService
    {
        void GetData(Action<DataItem, Exception> callback);
    }
}
