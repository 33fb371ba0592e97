/*
 * Counts word pairs and triples across texts split on spaces, after stripping one trailing comma
 * or colon from each word and dropping words left empty. For "a b, c" it registers "a b", "b c"
 * and "a b c". Optimize then keeps only collocations seen more than factor times and empties the
 * counting index, so Collocations stays empty until Optimize runs and later texts start counting
 * from zero.
 */
using System;
using System.Collections.Generic;
using Zalnovel.Model;

namespace Zalnovel.Ai {
	public class Collocation {
		public string Text { get; set; }

		public int Count { get; set; }
	}

	public class PhraseConstructor {
		readonly List<Collocation> FCollocations = new List<Collocation>();

		readonly Dictionary<string, Collocation> FIndex=new Dictionary<string, Collocation>();

		public void AddText(string text) {
			var items = Filter(text.Split(' '));

			for (int i = 0; i < items.Count - 1; i++) {
				RegisterCollocation(items[i] + " " + items[i + 1]);
			}

			for (int i = 0; i < items.Count - 2; i++) {
				RegisterCollocation(items[i] + " " + items[i + 1] + " " + items[i + 2]);
			}
		}

		static IList<string> Filter(string[] split) {
			var result = new List<string>();

			foreach (var item in split) {
				var clean = RemovePunctuation(item);
				if (!string.IsNullOrEmpty(clean)) {
					result.Add(clean);
				}
			}

			return result;
		}

		static string RemovePunctuation(string s) {
			if (s.EndsWith(",") || s.EndsWith(":")) {
				return s.Substring(0, s.Length - 1).Trim();
			}

			return s;
		}

		void RegisterCollocation(string s) {
			Collocation col;
			if (!FIndex.TryGetValue(s, out col)) {
				col = new Collocation();
				col.Text = s;
				FIndex.Add(s, col);
			}

			col.Count++;
		}

		public void Optimize(int factor) {
			FCollocations.Clear();

			foreach (var kv in FIndex) {
				if (kv.Value.Count > factor) {
					FCollocations.Add(kv.Value);
				}
			}

			FIndex.Clear();
		}

		public IEnumerable<Collocation> Collocations {
			get { return FCollocations; }
		}
	}
}
