/*
 * A file-transfer status message, carried as "Key: value" fields joined by semicolons. An
 * initiation form carries TotalBytes and AdvertisedCRC32c, and FileTransferInitiation selects it.
 * The progress form carries AllBytesReceived, ChecksumCorrect, ReceivedBytes and an optional
 * Error. ToString writes these strings and ParseString reads them back. ParseString picks the
 * initiation form whenever either initiation key appears.
 */
using System;

namespace obdaro.xamarin.shared
{
	public class FileStatus
	{
		/// <summary>
		/// Set true only by the (int, long) constructor, and it decides which fields ToString
		/// writes.
		/// </summary>
		public bool FileTransferInitiation { get; private set; }

		public int TotalAdvertisedBytes { get; private set; }

		public long AdvertisedCRC32c { get; private set; }

		// -- implicit responses --
		public int ReceivedBytes { get; private set; }

		public bool AllBytesReceived { get; private set; }

		public bool ChecksumValidated { get; private set; }

		public string Error { get; set; }

		public FileStatus(int receivedBytes)
		{
			this.ReceivedBytes = receivedBytes;
		}

		public FileStatus(bool allBytesReceived, bool checksumValidated, int receivedBytes)
		{
			this.ChecksumValidated = checksumValidated;
			this.AllBytesReceived = allBytesReceived;
			this.ReceivedBytes = receivedBytes;
		}

		public FileStatus(int totalAdvertisedBytes, long advertisedCRC32c)
		{
			this.FileTransferInitiation = true;
			this.TotalAdvertisedBytes = totalAdvertisedBytes;
			this.AdvertisedCRC32c = advertisedCRC32c;
		}

		public FileStatus(bool allBytesReceived, bool checksumValidated, int receivedBytes, string error)
		{
			this.ChecksumValidated = checksumValidated;
			this.AllBytesReceived = allBytesReceived;
			this.ReceivedBytes = receivedBytes;
			this.Error = error;
		}

		public static FileStatus ParseString(string stringRepresentation)
		{
			// Each field must hold a space after its key, as ToString writes them. A field with no
			// space makes keyValuePair[1] throw IndexOutOfRangeException.
			string[] fields = stringRepresentation.Split(';');
			bool allBytesReceived = false;
			bool checksumCorrect = false;
			int receivedBytes = 0;
			string error = null;

			// for TotalBytes
			bool hasTotalBytes = false;
			int totalBytes = 0;

			// for AdvertisedCRC32c
			long advertisedCRC32c = 0;

			foreach (var field in fields)
			{
				// A limit of 2 splits only at the first space, so a value may itself contain
				// spaces.
				var keyValuePair = field.Split(new[] { ' ' }, 2);
				var key = keyValuePair[0];
				var value = keyValuePair[1];

				// Keys match exactly, including case and the trailing colon. Unknown keys are
				// skipped.
				if (key.Equals("AllBytesReceived:"))
				{
					// Any value other than exactly "true" leaves the flag false.
					if (value.Equals("true"))
					{
						allBytesReceived = true;
					}
				}
				else if (key.Equals("ChecksumCorrect:"))
				{
					if (value.Equals("true"))
					{
						checksumCorrect = true;
					}
				}
				else if (key.Equals("ReceivedBytes:"))
				{
					// Convert.ToInt32 throws FormatException for non-numeric text and
					// OverflowException beyond the int range.
					receivedBytes = Convert.ToInt32(value);
				}
				else if (key.Equals("Error:"))
				{
					// The error is the last field and its text may hold semicolons.
					error = stringRepresentation.Substring(stringRepresentation.IndexOf("Error: ") + "Error: ".Length);
					break;
				}
				else if (key.Equals("TotalBytes:"))
				{
					hasTotalBytes = true;
					totalBytes = Convert.ToInt32(value);
				}
				else if (key.Equals("AdvertisedCRC32c:"))
				{
					hasTotalBytes = true; // can't have one without the other
					advertisedCRC32c = Convert.ToInt64(value);
				}
			}
			// In the initiation form, any progress fields parsed alongside are dropped.
			if(hasTotalBytes)
			{
				return new FileStatus(totalBytes, advertisedCRC32c);
			}
			return new FileStatus(allBytesReceived, checksumCorrect, receivedBytes, error);
		}

		public override String ToString()
		{
			var s = "";
			// For example, 100 bytes with CRC 5 gives "TotalBytes: 100;AdvertisedCRC32c: 5".
			if(this.FileTransferInitiation)
			{
				s += "TotalBytes: " + this.TotalAdvertisedBytes + ";";
				s += "AdvertisedCRC32c: " + this.AdvertisedCRC32c + ";";
			}
			else
			{
				if (this.AllBytesReceived)
				{
					s = s + "AllBytesReceived: true;";
					// ChecksumCorrect is written only once all bytes arrived. When it is absent,
					// ParseString reads it as false.
					if (this.ChecksumValidated)
					{
						s = s + "ChecksumCorrect: true;";
					}
					else
					{
						s = s + "ChecksumCorrect: false;";
					}
				}
				else
				{
					s = s + "AllBytesReceived: false;";
				}

				s = s + "ReceivedBytes: " + this.ReceivedBytes + ";";

				if (this.Error != null) {
					s = s + "Error: " + this.Error + ";";
				}
			}
			// Every branch ends in ';', so s is never empty here and removing the last character
			// strips the trailing separator. For example, 10 received bytes gives
			// "AllBytesReceived: false;ReceivedBytes: 10".
			return s.Substring(0, s.Length - 1);
		}
	}
}
