namespace BelbeTra.VendingMachines.Tagging.Objects
{
    /// <summary>
    /// What the card reader gives: the card's code and the code of the product it pays for.
    /// </summary>
    public class CardInfo
    {
        public string CardCode { get; set; }

        public string ProductCode { get; set; }
    }
}
