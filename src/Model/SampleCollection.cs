namespace EspressivoMaster.Model
{
    /// <summary>
    /// A fixed array behind an int indexer, with room for the four dynamic couplers.
    /// </summary>
    public class SampleCollection<T>
    {
        private T[] _items = new T[4];

        public T this[int index]
        {
            get { return _items[index]; }
            set { _items[index] = value; }
        }
    }
}
