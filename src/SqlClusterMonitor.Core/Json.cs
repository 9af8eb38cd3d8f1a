/*
 * Gives the whole program one shared JSON setup. Serialize, Deserialize and ToNode all use the
 * same options, so every caller reads and writes the same shape: camelCase property names and
 * enums, NaN-aware doubles, and UTC timestamps with millisecond precision.
 */
using System.Globalization;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;

namespace SqlClusterMonitor.Core;

public static class Json
{
	/// <summary>
	/// Dictionary keys keep their case and null properties are still written, so clients always see
	/// every key.
	/// </summary>
	public static readonly JsonSerializerOptions Options = new()
	{
		PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
		DictionaryKeyPolicy = null,
		DefaultIgnoreCondition = JsonIgnoreCondition.Never,
		Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
		Converters = { new DoubleConverter(), new DateTimeConverter(), new DateTimeOffsetConverter(), new JsonStringEnumConverter(JsonNamingPolicy.CamelCase) },
	};

	/// <summary>Non-finite values are written as null; null reads back as NaN.</summary>
	private sealed class DoubleConverter : JsonConverter<double>
	{
		/// <summary>
		/// A null token becomes NaN, the inverse of Write. A NaN therefore round-trips, but an
		/// infinity comes back as NaN.
		/// </summary>
		public override double Read(ref Utf8JsonReader r, Type t, JsonSerializerOptions o) =>
			r.TokenType == JsonTokenType.Null ? double.NaN : r.GetDouble();

		public override void Write(Utf8JsonWriter w, double v, JsonSerializerOptions o)
		{
			if (double.IsFinite(v)) w.WriteNumberValue(v);
			else w.WriteNullValue();
		}
	}

	/// <summary>Always emit UTC with a Z, so neither .NET nor node misreads it as local time.</summary>
	private sealed class DateTimeConverter : JsonConverter<DateTime>
	{
		/// <summary>
		/// A value with no offset reads as Unspecified, which ToUniversalTime treats as local time.
		/// </summary>
		public override DateTime Read(ref Utf8JsonReader r, Type t, JsonSerializerOptions o) =>
			r.GetDateTime().ToUniversalTime();

		/// <summary>
		/// Only Local values are shifted. Unspecified ones are relabelled as UTC unchanged, so an
		/// Unspecified 10:00 is written as 10:00:00.000Z. Ticks finer than a millisecond are
		/// dropped.
		/// </summary>
		public override void Write(Utf8JsonWriter w, DateTime v, JsonSerializerOptions o) =>
			w.WriteStringValue((v.Kind == DateTimeKind.Local ? v.ToUniversalTime() : DateTime.SpecifyKind(v, DateTimeKind.Utc)).ToString("yyyy-MM-dd'T'HH:mm:ss.fff'Z'", CultureInfo.InvariantCulture));
	}

	private sealed class DateTimeOffsetConverter : JsonConverter<DateTimeOffset>
	{
		public override DateTimeOffset Read(ref Utf8JsonReader r, Type t, JsonSerializerOptions o) =>
			r.GetDateTimeOffset();

		/// <summary>
		/// The offset is discarded after converting, so 12:00+02:00 becomes 10:00:00.000Z.
		/// </summary>
		public override void Write(Utf8JsonWriter w, DateTimeOffset v, JsonSerializerOptions o) =>
			w.WriteStringValue(v.UtcDateTime.ToString("yyyy-MM-dd'T'HH:mm:ss.fff'Z'", CultureInfo.InvariantCulture));
	}

	public static string Serialize(object value) => JsonSerializer.Serialize(value, Options);
	public static T? Deserialize<T>(string json) => JsonSerializer.Deserialize<T>(json, Options);
	public static JsonNode? ToNode(object value) => JsonSerializer.SerializeToNode(value, Options);
}

public static class Clock
{
	public static long Now => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
}
