namespace MiroTra
{
    /// <summary>
    /// An int that a dialog can change for its caller (RenmeraChoiceForm's chosen position).
    /// </summary>
    public class MutableInt
    {
        public int Value;
    }
}
