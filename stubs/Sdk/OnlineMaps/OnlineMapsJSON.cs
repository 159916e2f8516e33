// Stand-in for the Online Maps JSON reader (OnlineMapsJSON, OnlineMapsJSONItem): Parse and
// Deserialize hand on to System.Text.Json; enumerating an item gives an array's elements or an
// object's member values, in the order the text has them.
using System;
using System.Collections.Generic;
using System.Text.Json;

public static class OnlineMapsJSON
{
	public static OnlineMapsJSONItem Parse(string json)
	{
		using (var doc = JsonDocument.Parse(json))
			return new OnlineMapsJSONItem(doc.RootElement.Clone());
	}
}

public class OnlineMapsJSONItem
{
	// Public fields, as the game's own [Serializable] classes have them.
	static readonly JsonSerializerOptions _options = new JsonSerializerOptions { IncludeFields = true };

	readonly JsonElement _element;

	internal OnlineMapsJSONItem(JsonElement element)
	{
		_element = element;
	}

	public IEnumerator<OnlineMapsJSONItem> GetEnumerator()
	{
		if (_element.ValueKind == JsonValueKind.Array)
		{
			foreach (var item in _element.EnumerateArray())
				yield return new OnlineMapsJSONItem(item);
		}
		else if (_element.ValueKind == JsonValueKind.Object)
		{
			foreach (var member in _element.EnumerateObject())
				yield return new OnlineMapsJSONItem(member.Value);
		}
	}

	public T Deserialize<T>()
	{
		return _element.Deserialize<T>(_options);
	}

	public object Deserialize(Type type)
	{
		return _element.Deserialize(type, _options);
	}
}
