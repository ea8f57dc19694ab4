/*
 * Supplies a fixed welcome DataItem by calling the callback synchronously, with a null error.
 */
using System;

namespace MetroPlayOutServer.Model
{
    public class DataService : IDataService
    {
        public void GetData(Action<DataItem, Exception> callback)
        {
            var item = new DataItem("Welcome to MVVM Light");
            callback(item, null);
        }
    }
}
