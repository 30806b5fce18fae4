/*
 * Product record holding raw model and texture bytes plus tag type, colour and finishing text.
 */
namespace BelbeTra.VendingMachines.Tagging.Objects
{
    public class Product
    {
        public string Id { get; set; }

        public string Name { get; set; }

        public byte[] Model { get; set; }

        public byte[] Texture { get; set; }

        public string TagType { get; set; }

        /// <summary>
        /// This is a string, not the PrintInfo class.
        /// </summary>
        public string PrintInfo { get; set; }

        public string Color { get; set; }

        public string TagFinishing { get; set; }
    }
}
