namespace PrivoRa
{
    /// <summary>How far a copy, backup or delete has come; the engines reuse one object and update it.</summary>
    public class OpProgress
    {
        public int Total, Done;
        public long BytesTotal, BytesDone;
        public string Current;
    }
}
