/*
 * Serializes values into a byte list: bytes as is, shorts and ints through BitConverter in machine
 * byte order, and strings in code page 1251 with no terminator added. AppendVariant writes a tag
 * byte followed by a payload, choosing the first case that applies: boolean text, decimal or hex
 * integer, array, dotted expression as a reference, otherwise string.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Zalnovel.Model;
using Zalnovel.Platform;

namespace Zalnovel.Core {
	public class ByteCode {
		public static void Append(List<byte> result, byte p) {
			result.Add(p);
		}

		public static void Append(List<byte> result, short p) {
			result.AddRange(BitConverter.GetBytes(p));
		}

		public static void Append(List<byte> result, int p) {
			result.AddRange(BitConverter.GetBytes(p));
		}

		public static void Append(List<byte> result, string p) {
			result.AddRange(Encoding.GetEncoding(1251).GetBytes(p));
		}

		public static void AppendVariant(List<byte> data, string value) {
			if (value == "True") {
				data.Add((byte)VariantType.BOOLEAN_TRUE);
				return;
			}

			if (value == "False") {
				data.Add((byte)VariantType.BOOLEAN_FALSE);
				return;
			}

			int ivalue;
			// A decimal integer such as 12 becomes tag 2 then four bytes, [2, 12, 0, 0, 0] on a
			// little-endian machine.
			if (int.TryParse(value, out ivalue)) {
				data.Add(2); // int
				Append(data, ivalue);
				return;
			}
			if (HexString.TryConvertToInt(value, out ivalue)) {
				data.Add(2); // int
				Append(data, ivalue);
				return;
			}
			if (MetaText.IsArray(value)) {
				if (MetaText.IsByteVector(value)) {
					data.Add(8); // byte vector
					var vectorValue = MetaText.ConvertArrayToHexString(value);
					data.AddRange(HexString.ToByteArray(vectorValue));
				} else {
					var items = MetaText.ParseArray(value);
					data.Add(9); // variable array
					// Variable array layout: tag, four-byte element count, then each element
					// encoded recursively as its own variant.
					Append(data, items.Count); // count
					foreach (var item in items) {
						AppendVariant(data, item);
					}
				}
			} else if (MetaText.IsExpression(value) && value.Contains(".")) { // возможно ссылка на поле или атрибут
				var exValue = MetaText.UnwindExpression(value);
				data.Add(10); // field or attribute reference
				Append(data, exValue); // reference
				data.Add(0); // terminator
			} else {
				// Strings, like references, end with a zero byte because no length is written.
				Append(data, (byte)1); // string
				var trueValue = MetaText.UnwindString(value);
				Append(data, trueValue);
				data.Add(0);
			}
		}
	}
}
