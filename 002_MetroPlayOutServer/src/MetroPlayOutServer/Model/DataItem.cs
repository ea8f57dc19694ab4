/*
 * Holds a single title string, set once through the constructor.
 */
namespace MetroPlayOutServer.Model
{
    public class DataItem
    {
        public string Title { get; private set; }
        public DataItem(string title)
        {
            Title = title;
        }
    }
}
