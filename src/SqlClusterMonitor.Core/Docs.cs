using System.Text.RegularExpressions;
using Markdig;

namespace SqlClusterMonitor.Core;

/// <summary>
/// The info-page catalogue rendered as HTML. Each page is authored as markdown in the
/// `info/` folder next to the app (developer-tunable, not embedded); the guide panel
/// shows the page its ⓘ link points at.
/// </summary>
public static class Docs
{
	private static readonly MarkdownPipeline Pipeline = new MarkdownPipelineBuilder()
		.UsePipeTables()
		.UseEmphasisExtras()
		.UseAutoLinks()
		.UseTaskLists()
		.UseAutoIdentifiers()
		.Build();

	/// <summary>The renderable set: the README plus every area page whose file exists
	/// in the info folder.</summary>
	public static List<object> List() =>
		new[] { new { file = "README.md", title = "Overview and objectives", area = (string?)null } }
			.Concat(Areas.All.Select(a => new { file = a.Doc, title = a.Title, area = (string?)a.Id }))
			.Where(d => File.Exists(FullPath(d.file)))
			.Cast<object>()
			.ToList();

	/// <summary>
	/// '/' becomes the platform separator, and GetFullPath resolves ".." segments, so the
	/// containment check in Load sees the real target.
	/// </summary>
	private static string FullPath(string rel) =>
		Path.GetFullPath(Path.Combine(AppConfig.InfoDir, rel.Replace('/', Path.DirectorySeparatorChar)));

	// Parsed pages cached by full path and last write time, so the frontend guide can ask
	// for a doc on every navigation without us re-rendering unchanged markdown.
	private static readonly Dictionary<string, (DateTime at, Parsed doc)> Cache = new();

	private static Parsed? Load(string rel)
	{
		// Only .md files inside the info folder are served.
		var full = FullPath(rel);
		// The trailing separator keeps a sibling folder that shares the prefix (say "info-old")
		// from passing the containment check.
		var baseDir = Path.GetFullPath(AppConfig.InfoDir) + Path.DirectorySeparatorChar;
		if (!full.StartsWith(baseDir, StringComparison.OrdinalIgnoreCase)
			|| !full.EndsWith(".md", StringComparison.OrdinalIgnoreCase)
			|| !File.Exists(full)) return null;
		// The write time is read before the lock; a cache entry is reused only when it matches
		// exactly, so an edited file is re-rendered on its next request.
		var at = File.GetLastWriteTimeUtc(full);
		lock (Cache)
		{
			if (Cache.TryGetValue(full, out var hit) && hit.at == at) return hit.doc;

			var raw = File.ReadAllText(full);
			// The title comes from the first "# " line; a page with no H1 gets an empty title.
			var title = Regex.Match(raw, @"^#\s+(.+)$", RegexOptions.Multiline).Groups[1].Value.Trim();
			// Tables are parsed from the raw text, not the HTML, so cells keep their markdown for
			// Lookup.
			var doc = new Parsed(title, Markdig.Markdown.ToHtml(raw, Pipeline), Tables(raw));
			Cache[full] = (at, doc);
			return doc;
		}
	}

	public static object? Document(string rel)
	{
		var doc = Load(rel);
		return doc is null
			? null
			: new
			{
				doc = rel,
				doc.Title,
				html = doc.Html,
			};
	}

	/// <summary>Split the cells of a pipe-table row line. `\|` inside a cell is a
	/// literal pipe, not a column boundary. Values are the raw markdown, marks intact.</summary>
	private static List<string> SplitRow(string line)
	{
		// One outer pipe is removed at each end, so "| a | b |" splits into ["a", "b"] without
		// empty edge cells.
		var t = Regex.Replace(line.Trim(), @"^\|", "");
		t = Regex.Replace(t, @"\|$", "");
		// The escaping backslash is kept, so a cell written "a\|b" comes back as "a\|b".
		return Regex.Split(t, @"(?<!\\)\|").Select(c => c.Trim()).ToList();
	}

	/// <summary>Every pipe-table block in the page, each with the nearest preceding
	/// heading — the "(i) Why"-lookup corpus: find the row a reader's text names and
	/// show the doc's rationale for it, verbatim.</summary>
	private static List<(string section, List<string> header, List<List<string>> rows)> Tables(string md)
	{
		var blocks = new List<(string section, List<string> header, List<List<string>> rows)>();
		var section = "";
		var block = new List<string>();
		void Flush()
		{
			// A table is a header, a separator, then ≥1 data row.
			if (block.Count >= 3)
				blocks.Add((section, SplitRow(block[0]), block.Skip(2).Select(SplitRow).ToList()));
			block.Clear();
		}
		var fenced = false;
		foreach (var line in md.Replace("\r\n", "\n").Split('\n'))
		{
			// A line starting with ``` toggles fenced mode, so pipe lines and headings inside code
			// blocks never form tables.
			if (line.StartsWith("```")) fenced = !fenced;
			// Only H2–H4 headings set the section; tables before the first such heading get "".
			if (!fenced && Regex.Match(line, @"^#{2,4}\s+(.*)$") is { Success: true } h)
			{
				Flush();
				section = h.Groups[1].Value.Trim();
				// The heading line has already flushed and must not be added to the block.
				continue;
			}
			if (!fenced && Regex.IsMatch(line, @"^\s*\|"))
				block.Add(line);
			else
				Flush();
		}
		// This captures a table that runs to the last line of the file.
		Flush();
		return blocks;
	}

	/// <summary>Render markdown table cells (links, marks) as HTML, inline only — no
	/// block elements around a single cell.</summary>
	private static string Inline(string md)
	{
		// Leading ZWSP keeps the inline parse single-block; strip it back off.
		var h = Markdig.Markdown.ToHtml("\u200B" + md, Pipeline).Trim().Replace("\u200B", "");
		// Only output that is exactly one paragraph is unwrapped; anything else is returned as
		// rendered.
		var m = Regex.Match(h, @"^<p>([\s\S]*)</p>$");
		return m.Success ? m.Groups[1].Value : h;
	}

	/// <summary>
	/// Only backticks and "**" are removed; single * or _ stay in the key text.
	/// </summary>
	private static string Strip(string s) => s.Replace("`", "").Replace("**", "").Trim();

	/// <summary>
	/// Find the row in any area doc whose key cell contains `key` — preferring the given
	/// doc, then the area pages in order. The (i) button's payload: the key column plus
	/// verbatim rationale columns, links rendered.
	/// </summary>
	public static object? Lookup(string key, string? preferred = null)
	{
		if (string.IsNullOrWhiteSpace(key)) return null;
		var k = key.ToLowerInvariant();
		var order = Areas.All.Select(a => a.Doc).ToList();
		// Remove returns false for a doc that isn't an area page, so such a preferred doc is
		// ignored, not searched.
		if (preferred is not null && order.Remove(preferred)) order.Insert(0, preferred);
		foreach (var rel in order)
		{
			var doc = Load(rel);
			if (doc is null) continue;
			foreach (var (section, header, rows) in doc.Tables)
			{
				// This is a case-insensitive substring match on the stripped first cell; the first
				// matching row in the first table of the first doc wins.
				var row = rows.FirstOrDefault(r => Strip(r.FirstOrDefault() ?? "").ToLowerInvariant().Contains(k));
				if (row is null) continue;
				return new
				{
					doc = rel,
					section,
					key = Strip(row[0]),
					columns = header.Skip(1)
						.Select((h, i) => new
						{
							h,
							html = Inline(i + 1 < row.Count ? row[i + 1] : ""),
						})
						.ToList(),
				};
			}
		}
		return null;
	}

	/// <summary>One page: its first-H1 title, rendered HTML and parsed pipe tables.</summary>
	private sealed record Parsed(
		string Title,
		string Html,
		List<(string section, List<string> header, List<List<string>> rows)> Tables);
}
