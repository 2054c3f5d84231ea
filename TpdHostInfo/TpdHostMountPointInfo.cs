/*
 * Holds a mount point's block size, name and consumed capacity as strings, which the constructor
 * sets together and each property can read or replace.
 */
namespace TpdHostInfo
{
    class TpdHostMountPointInfo
    {
        private string blocksize;
        private string name;
        private string consumedCapacity;

        /// <summary>
        /// The values are stored exactly as given, without parsing or checks, so null or
        /// non-numeric text passes through unchanged.
        /// </summary>
        public TpdHostMountPointInfo(string blocksize, string name, string consumedCapacity)
        {
            this.blocksize = blocksize;
            this.name = name;
            this.consumedCapacity = consumedCapacity;

        }

        public string Blocksize
        {
            get { return blocksize; }
            set { blocksize = value; }
        }

        public string Name
        {
            get { return name; }
            set { name = value; }
        }

        public string ConsumedCapacity
        {
            get { return consumedCapacity; }
            set { consumedCapacity = value; }
        }
    }
}
