/*
 * Holds a composite key as an array of values; ToString joins each value's text with semicolons,
 * so values {7, "A"} give "7;A".
 */
namespace Mivirio.Object.Relational {
	public struct KeyValue {
		public object[] Values;
		public KeyValue(params object[] values) {
			Values = values;
		}
		/// <summary>
		/// ValueType equality compares the Values field by array reference, so two keys built from
		/// separate arrays with equal contents are not equal.
		/// </summary>
		public override bool Equals(object obj) {
			return base.Equals(obj);
		}
		public override int GetHashCode() {
			return base.GetHashCode();
		}
		public override string ToString() {
			string[] result = new string[Values.Length];
			for (int i = 0; i < Values.Length; i++) {
				result[i] = Values[i].ToString();
			}
			return string.Join(";", result);
		}
	}
}
