using System.IO;
using System.Globalization;

namespace ELVAZO.NetworkClient.DUCPAdapter
{
	class ServerAnswer
	{
		public bool RawData { get; set; }
		public string[] Data { get; set; }

		/// <summary>
		/// Chains to the two-argument constructor with RawData set to false, so an answer built
		/// from strings alone is never marked raw.
		/// </summary>
		public ServerAnswer(params string[] data)
			: this(false, data)
		{
		}
		public ServerAnswer(bool rawData, params string[] data)
		{
			this.RawData = rawData;
			this.Data = data;
		}
	}


	class BinaryServerAnswer : ServerAnswer
	{
		public Stream BinaryStream { get; set; }

		/// <summary>
		/// The size becomes the single Data string, formatted with the invariant culture so the
		/// digits do not depend on the current locale; for example, 1024 becomes "1024".
		/// </summary>
		public BinaryServerAnswer(long binarySize, Stream binaryStream)
			: base(binarySize.ToString(NumberFormatInfo.InvariantInfo))
		{
			this.BinaryStream = binaryStream;
		}
	}
}
