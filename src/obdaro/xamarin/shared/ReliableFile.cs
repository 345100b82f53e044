using System;

namespace obdaro.xamarin.shared
{
	public class ReliableFile
	{
		private ComputeCRC32cFunc computeCRC32c;

		public byte[] FileBytes { get; set; }
		private int receivedBytes;

		public long AdvertisedCRC32c { get; set; }

		public FileStatus AppendToFile(byte[] fileChunk, string peerName)
		{
			int receivedChunkSize = fileChunk.Length;
			// A chunk that would overflow the buffer is not copied but is still counted. For
			// example, 90 of 100 bytes plus a 20-byte chunk gives 110 and the mismatch status.
			if (receivedBytes + receivedChunkSize <= FileBytes.Length)
			{
				Buffer.BlockCopy(fileChunk, 0, FileBytes, receivedBytes, receivedChunkSize);
			}
			receivedBytes += receivedChunkSize;
			// If all of the bytes have not been received and stored,
			// return the status of the transmission.
			FileStatus status;
			if (receivedBytes < FileBytes.Length)
			{
				status = new FileStatus(receivedBytes);
			}
			// If all of the bytes have been received, verify the checksum
			// against the advertised checksum. The client can use this state
			// to drive messaging to the file sender.
			else if (receivedBytes == FileBytes.Length)
			{
				// The checksum is computed only when the count equals the length exactly.
				long actualCRC32c = computeCRC32c(FileBytes);
				if (AdvertisedCRC32c == actualCRC32c)
				{
					status = new FileStatus(true, true, receivedBytes);
				}
				else
				{
					status = new FileStatus(true, false, receivedBytes);
				}
			}
			else
			{
				status = new FileStatus(true, false, receivedBytes, "Error: File size mismatch.");
			}
			return status;
		}

		public ReliableFile(FileStatus status, ComputeCRC32cFunc computeFunc)
		{
			// The buffer is sized from the advertised total.
			this.FileBytes = new byte[status.TotalAdvertisedBytes];

			this.receivedBytes = 0;
			this.AdvertisedCRC32c = status.AdvertisedCRC32c;
			this.computeCRC32c = computeFunc;
		}
	}
}
