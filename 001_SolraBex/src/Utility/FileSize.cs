/*
 * A byte count that converts to binary (1024-based) units and formats itself as a localized number
 * plus a localized unit label. ToString with a letter format or a FileSizeUnit picks the unit
 * explicitly. The parameterless, C and null forms pick the largest unit whose value is at least 1.
 * Values show one decimal place, or two for GB and TB.
 */
using System;

using System.Globalization;

namespace SolraBex.Utility
{
	public struct FileSize : IFormattable
	{
		private readonly long _bytes;
		/// <summary>
		/// The precision below GB; ToString(unit, ...) uses N2 in its place for GB and TB.
		/// </summary>
		private string precisionFormat;

		public FileSize (long bytes)
		{
			this._bytes = bytes;
			this.precisionFormat = "N1";
		}

		public long Bytes {
			get { return _bytes; }
		}

		public double GigaBytes {
			get { return this.Bytes / Math.Pow (1024, 3); }
		}

		public double KiloBytes {
			get { return Bytes / 1024d; }
		}

		public double MegaBytes {
			get { return Bytes / Math.Pow (1024, 2); }
		}

		public double TeraBytes {
			get { return Bytes / Math.Pow (1024, 4); }
		}

		public override string ToString ()
		{
			return this.ToString (this.GetCondensedFileSizeUnit ());
		}

		public string ToString (string format)
		{
			return this.ToString (format, CultureInfo.CurrentCulture);
		}

		/// <summary>
		/// Accepts the unit letters B, K, M, G and T in either case, plus C (or null, the general
		/// format) for the largest unit that gives a value of at least 1. Any other format throws
		/// NotSupportedException.
		/// </summary>
		public string ToString (string format, IFormatProvider formatProvider)
		{
			switch (format) {
			case "B":
			case "b":
				return this.ToString (FileSizeUnit.Bytes, formatProvider);
			case "K":
			case "k":
				return this.ToString (FileSizeUnit.KiloBytes, formatProvider);
			case "M":
			case "m":
				return this.ToString (FileSizeUnit.MegaBytes, formatProvider);
			case "G":
			case "g":
				return this.ToString (FileSizeUnit.GigaBytes, formatProvider);
			case "T":
			case "t":
				return this.ToString (FileSizeUnit.TeraBytes, formatProvider);
			case "C":
			case "c":
			case null:
				var unit = this.GetCondensedFileSizeUnit ();
				return this.ToString (unit, formatProvider);
			default:
				// Any other string, including an empty one or a standard numeric format such as
				// N2, throws instead of falling back.
				throw new NotSupportedException (string.Format ("The format type {0} is not a supported file size conversion.", format));
			}
		}

		public string ToString (FileSizeUnit unit)
		{
			return this.ToString (unit, CultureInfo.CurrentCulture);
		}

		public string ToString (FileSizeUnit unit, IFormatProvider formatProvider)
		{
			// The unit's value is used below as the byte divisor, so a zero unit, which would be a
			// zero divisor, is rejected here.
			if (unit == 0) {
				throw new NotSupportedException ("The format type 0 is not a supported file size conversion.");
			}
			var precision = precisionFormat;
			if (unit == FileSizeUnit.GigaBytes || unit == FileSizeUnit.TeraBytes) {
				precision = "N2";
			}
			// The number and unit label are joined with one space; the N format applies the
			// provider's group and decimal separators.
			return string.Join (" ", new[] {
				((double)Bytes / (long)unit).ToString (precision, formatProvider),
				this.GetFileSizeUnitString (unit)
			});
		}

		public static string ToString (long bytes)
		{
			return new FileSize (bytes).ToString ();
		}

		private FileSizeUnit GetCondensedFileSizeUnit ()
		{
			FileSizeUnit condenseFileSizeUnit = 0;
			// Checked from largest to smallest, so the first unit reaching 1 wins. For 1536 bytes,
			// TeraBytes, GigaBytes and MegaBytes are below 1 and KiloBytes is 1.5, so KiloBytes is
			// chosen. Zero and negative counts fall through to Bytes.
			if (TeraBytes >= 1.0) {
				condenseFileSizeUnit = FileSizeUnit.TeraBytes;
			} else if (GigaBytes >= 1.0) {
				condenseFileSizeUnit = FileSizeUnit.GigaBytes;
			} else if (MegaBytes >= 1.0) {
				condenseFileSizeUnit = FileSizeUnit.MegaBytes;
			} else if (KiloBytes >= 1.0) {
				condenseFileSizeUnit = FileSizeUnit.KiloBytes;
			} else {
				condenseFileSizeUnit = FileSizeUnit.Bytes;
			}
			return condenseFileSizeUnit;
		}

		private string GetFileSizeUnitString (FileSizeUnit unit)
		{
			switch (unit) {
			case FileSizeUnit.Bytes:
				return I18N.Localized ("BytesGL", "Bytes ...");
			case FileSizeUnit.KiloBytes:
				return I18N.Localized ("KBGL", "KB ...");
			case FileSizeUnit.MegaBytes:
				return I18N.Localized ("MBGL", "MB ...");
			case FileSizeUnit.GigaBytes:
				return I18N.Localized ("GBGL", "GB ...");
			case FileSizeUnit.TeraBytes:
				return I18N.Localized ("TBGL", "TB ...");
			// Any value outside the five named units gets this label.
			default:
				return I18N.Localized ("NONEGL", "None ...");
			}
		}
	}
}
