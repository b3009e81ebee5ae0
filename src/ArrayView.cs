namespace Keppi
{
    /// <summary>
    /// The part of an array from Offset to its end.
    /// </summary>
    public struct ArrayView<T>
    {
        public T[] Array;
        public int Offset;

        public int Count
        {
            get
            {
                return Array.Length - Offset;
            }
        }

        public ArrayView(T[] array, int offset)
        {
            Array = array;
            Offset = offset;
        }
    }
}
