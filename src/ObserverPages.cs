/*
 * Builds the HTML for two app pages from the Observer addon's saved data. The overview page ranks
 * items whose auction price moved at least 10% since you first saw a price, then compares the two
 * most recent full auction-house scans. The per-subject page lists how often you looked, the first
 * and latest price, a price chart, notes and every look. Money, When and Change format the numbers
 * for both pages, Row builds a list row with a change badge, and PriceChart draws an inline SVG
 * with a small hover script. Each page puts Css first and passes its body to ForeverPages.Wrap.
 */
using System.Globalization;
using System.Text;

namespace AlveVex.Desktop;

// the pages for the Observer addon: what you looked at in the game, and what it cost when you did.
internal static class ObserverPages
{
    // prices are in copper, shown as "1,240g 15s", or in silver and copper below one gold.
    public static string Money(long c)
    {
        // Integer division splits the copper amount: 12401534 gives g=1240, s=15, cp=34, which
        // prints as "1,240g 15s" with the copper dropped; 534 gives "5s 34c", and 34 gives "34c".
        var g = c / 10000; var s = c / 100 % 100; var cp = c % 100;
        if (g <= 0) return s <= 0 ? cp + "c" : s + "s " + cp + "c";
        return g.ToString("N0") + "g " + s + "s";
    }

    /// <summary>
    /// Dates and chart coordinates are formatted with the invariant culture, so month names and the
    /// decimal point in SVG numbers stay the same whatever the machine's locale.
    /// </summary>
    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    // "30 min ago", "today 14:05", "3 days ago", and a plain date after a week.
    public static string When(DateTime t)
    {
        // The checks run in order. Anything within the hour is given in minutes before the
        // calendar-day checks, so "today" only applies to times at least an hour old. A time in
        // the future gives a negative span and reads "just now".
        var d = DateTime.Now - t;
        if (d.TotalMinutes < 2) return "just now";
        if (d.TotalHours < 1) return $"{(int)d.TotalMinutes} min ago";
        // A time three hours ago but before midnight fails this check and falls through to
        // "yesterday".
        if (t.Date == DateTime.Today) return "today " + t.ToString("HH:mm", Inv);
        if (t.Date == DateTime.Today.AddDays(-1)) return "yesterday " + t.ToString("HH:mm", Inv);
        // The day count is rounded, so 2.6 days reads "3 days ago".
        if (d.TotalDays < 7) return $"{Math.Round(d.TotalDays)} days ago";
        return t.ToString("d MMM", Inv);
    }

    // the move from one price to another as "+12%". null without a price to start from; a move
    // smaller than half a percent is "no change".
    public static (string Text, int Sign)? Change(long was, long now)
    {
        // A start price of zero or less would divide by zero or flip the sign, so there is no
        // change to report.
        if (was <= 0) return null;
        // Example: was 1000 and now 1120 gives f=0.12, shown as "+12%" with sign 1; now 996 gives
        // f=-0.004, which is under the half-percent floor, so it reads "no change".
        var f = (double)(now - was) / was;
        if (Math.Abs(f) < 0.005) return ("no change", 0);
        // Falls are prefixed with the typographic minus sign, not a hyphen. The sign value picks
        // the badge colour in Row.
        return ((f > 0 ? "+" : "−") + (Math.Abs(f) * 100).ToString("F0") + "%", Math.Sign(f));
    }

    /// <summary>
    /// Unknown kind codes all show as "Other".
    /// </summary>
    private static string Kind(string k) => k switch
    {
        "item" => "Item", "talent" => "Talent", "spell" => "Spell", "player" => "Player", _ => "Other",
    };

    // "/forever/observer": what you looked at, and how the prices have gone since.
    public static string LookedOverview(ObserverData data, AppSettings settings)
    {
        // With no data yet, the page says either how to get some or that the addon is off,
        // depending on the setting. It always ends with the same explanation.
        if (data == null)
            return ForeverPages.Wrap("WoW Forever", "What you looked at",
                "<p class=\"muted\">" + (settings.ForeverObserver
                    ? "Nothing yet. The Auction House addon is installed with the app; in game, hold your mouse over things for a few seconds, then /reload so WoW writes what it saw."
                    : "The Auction House addon is off. Turn it on in Settings > WoW Forever.") + "</p>\n" + HowItWorks);

        // Only item subjects can have a price, so talents, spells and players are left out of the
        // ranking.
        var items = data.Subjects.Where(s => s.Kind == "item").ToList();

        // The items you looked at, and how each has gone since: the first priced look against the
        // latest price, when that is newer. A move of 10% or more is worth having your attention.
        var rows = items.Select(s => (S: s, Look: ObserverData.FirstPricedLook(s),
                Now: s.ItemId is int i ? data.Latest(i) : null))
            .Where(x => x.Look?.Price is > 0 && x.Now != null && x.Now.At > x.Look.At)
            .Select(x => (x.S, Was: x.Look.Price!.Value, x.Now.Min, D: (double)(x.Now.Min - x.Look.Price.Value) / x.Look.Price.Value, x.Look.At))
            .Where(x => Math.Abs(x.D) >= 0.10)
            .OrderByDescending(x => Math.Abs(x.D)).Take(10).ToList();

        var sb = new StringBuilder(Css);
        var kinds = data.Subjects.GroupBy(s => s.Kind).ToDictionary(g => g.Key, g => g.Count());
        // GetValueOrDefault gives 0 when no items were looked at, so the count still prints.
        sb.Append($"<p class=\"muted\">As of your last /reload in game ({H(When(data.Saved))}): {kinds.GetValueOrDefault("item")} items looked at.</p>");

        sb.Append("<h2>Prices that moved since you looked</h2>");
        if (rows.Count == 0)
            sb.Append("<p class=\"muted\">None by 10% or more yet. It needs a newer price than the one you saw: open the item again in the auction house, or scan the whole auction house from the addon's window.</p>");
        else
        {
            sb.Append("<div class=\"list\">");
            // The link key is escaped because it becomes part of the "look/{key}" address that
            // opens the Subject page. The stated reason from the last look is preferred over the
            // addon's guess.
            foreach (var x in rows)
                sb.Append(Row("look/" + Uri.EscapeDataString(x.S.Key), x.S.Name,
                    $"{Money(x.Was)} on {x.At.ToString("d MMM", Inv)}, {Money(x.Min)} now · probably {x.S.LastLook?.Why ?? x.S.LastLook?.Guess ?? "looking"}",
                    Change(x.Was, x.Min)));
            sb.Append("</div>");
        }

        // The whole market, when the auction house has been scanned twice: the same items against
        // the scan before, not the ones you happened to look at.
        var latest = data.LastScan;
        var prev = data.PrevScan;
        // The market section needs two scans. Unlike your own looks, it has no 10% floor: it
        // always shows the 15 largest moves.
        if (latest != null && prev != null)
        {
            // Items with fewer than 5 listings are skipped, and so are items with no positive
            // minimum in the earlier scan, which would make D divide by zero.
            var mkt = latest.Prices
                .Where(p => p.Value.Listed >= 5 && prev.Prices.TryGetValue(p.Key, out var was) && was.Min > 0)
                .Select(p => (Id: p.Key, p.Value, was: prev.Prices[p.Key]))
                .Select(x => (x.Id, x.Value, x.was, D: (double)(x.Value.Min - x.was.Min) / x.was.Min))
                .OrderByDescending(x => Math.Abs(x.D)).Take(15).ToList();
            sb.Append($"<h2>The whole auction house, {latest.At.ToString("d MMM", Inv)} against {prev.At.ToString("d MMM", Inv)}</h2>");
            sb.Append($"<p class=\"muted\">The biggest moves between your last two full scans, among items with at least 5 listed. {latest.Auctions:N0} auctions in the latest.</p><div class=\"list\">");
            foreach (var m in mkt)
            {
                // The name comes from the latest scan, then the earlier scan, then any subject
                // with that item id, and finally "Item" plus the id.
                var name = m.Value.Name ?? m.was.Name
                    ?? data.Subjects.FirstOrDefault(s => s.ItemId == m.Id)?.Name ?? $"Item {m.Id}";
                var theirs = data.Subjects.Any(s => s.ItemId == m.Id) ? " · you looked at this" : "";
                // A null link makes Row produce a plain row that does not open anything.
                sb.Append(Row(null, name, $"{Money(m.was.Min)} to {Money(m.Value.Min)} · {m.Value.Listed} listed{theirs}",
                    Change(m.was.Min, m.Value.Min)));
            }
            sb.Append("</div>");
        }
        else
            sb.Append("<h2>The whole auction house</h2><p class=\"muted\">Scan it twice, on different days, from the addon's window (Scan auction house, or /mco scan), and the biggest moves show here.</p>");
        sb.Append(HowItWorks);
        return ForeverPages.Wrap("WoW Forever", "What you looked at", sb.ToString());
    }

    // "/forever/look/{key}": one thing. How often you looked, what it cost when you first looked,
    // and how that has gone.
    public static string Subject(ObserverData data, ObserverData.Subject s)
    {
        var b = new StringBuilder();

        // how much looking: the first time, how many times, and the last guess/answer.
        var facts = new List<string> { Kind(s.Kind) };
        // Seconds is rounded for display; a single look reads "1 look" without the plural s.
        facts.Add($"{s.Looks} look{(s.Looks == 1 ? "" : "s")}, {Math.Round(s.Seconds)}s in all");
        facts.Add($"first {s.First.ToString("d MMM HH:mm", Inv)}"); facts.Add($"last {When(s.Last)}");
        // For players, the level and class go straight after the kind label. A missing class
        // leaves just "level N".
        if (s.Kind == "player" && s.Level is int lv) facts.Insert(1, $"level {lv} {s.Class?.ToLowerInvariant()}");
        b.Append($"<p class=\"muted\">{H(string.Join(" · ", facts))}</p>");

        var last = s.LastLook;
        // When you gave a reason, it leads and the addon's guess is shown after it. Otherwise only
        // the guess is shown, or "looking" if there is none.
        if (last != null) b.Append(last.Why != null
            ? $"<p><b>You said:</b> {H(last.Why)} <span class=\"muted\">(the guess was: {H(last.Guess ?? "none")})</span></p>"
            : $"<p><b>Probably:</b> {H(last.Guess ?? "looking")}</p>");

        if (s.ItemId is int id)
        {
            var first = ObserverData.FirstPricedLook(s); // the first look with a price may be later than the first look
            var now = data.Latest(id);
            var rows = new List<(string K, string V, bool Num)>();
            if (first?.Price is long was) rows.Add(("When you first looked", Money(was) + " on " + first.At.ToString("d MMM", Inv), true));
            if (now != null) rows.Add(("Latest price", Money(now.Min) + (now.Listed is int n ? $", {n:N0} listed" : "") + $" ({When(now.At)})", true));
            // The change row needs both a first priced look and a latest price, and Change must
            // not return null, which it does for a start price of zero or less.
            if (first?.Price is long was2 && now != null && Change(was2, now.Min) is var c && c != null)
                rows.Add(("Change", c.Value.Text, c.Value.Sign >= 0));
            if (rows.Count > 0)
                b.Append("<table>" + string.Join("", rows.Select(r => $"<tr><td>{H(r.K)}</td><td>{H(r.V)}</td></tr>")) + "</table>");
            else
                b.Append("<p class=\"muted\">No auction price seen yet: open it in the auction house in game.</p>");

            // The chart: the recorded prices, with the latest added when it is newer, and your
            // priced looks on it.
            var series = data.Prices.TryGetValue(id, out var all) ? all.ToList() : new List<ObserverData.PricePoint>();
            // The latest price is added only when it is newer than the last recorded point. This
            // lets the line end at today's price without adding a point that is already there.
            if (now != null && (series.Count == 0 || now.At > series[^1].At)) series.Add(now);
            // Only looks with a positive price become dots, which lets PriceChart read Price
            // without a null check.
            b.Append(PriceChart(series, s.Events.Where(e => e.Price is > 0).ToList()));
        }

        // The day count is clamped at zero, so a talent taken before its first recorded look reads
        // "0 days after".
        if (s.Kind == "talent")
            b.Append($"<p>{(s.TakenAt is DateTime t ? $"Taken {t.ToString("d MMM", Inv)}, {Math.Max(0, (int)(t - s.First).TotalDays)} days after you first read it." : s.HadIt ? "You had it when you looked." : "Not taken.")}</p>");

        if (s.Notes.Count > 0)
        {
            b.Append("<h2>What changed since</h2><div class=\"list\">");
            // Notes are shown in the reverse of their stored order, and so are the looks below.
            foreach (var n in s.Notes.AsEnumerable().Reverse())
                b.Append($"<div class=\"row\"><span>{H(n.Text)}</span><span class=\"muted\">{H(n.At.ToString("d MMM", Inv))}</span></div>");
            b.Append("</div>");
        }

        b.Append("<h2>Each look</h2><table class=\"looks\"><tr><th>When</th><th>Where</th><th>For</th><th>Price</th><th>Had</th><th>Why</th></tr>");
        // A look with zero seconds shows as "opened" rather than a hover time. Had and Price cells
        // stay empty unless they are positive.
        foreach (var e in s.Events.AsEnumerable().Reverse())
            b.Append($"<tr><td>{H(e.At.ToString("d MMM HH:mm", Inv))}</td><td>{H(e.Place)}</td><td>{(e.Seconds > 0 ? $"{e.Seconds}s" : "opened")}</td>" +
                $"<td>{(e.Price is > 0 ? H(Money(e.Price.Value)) : "")}</td><td>{(e.Had is > 0 ? e.Had.ToString() : "")}</td>" +
                $"<td>{(e.Why != null ? "<b>you:</b> " + H(e.Why) : "<span class=\"muted\">" + H(e.Guess ?? "") + "</span>")}</td></tr>");
        b.Append("</table>");

        // The page title adds the lowercased kind, for example "WoW Forever · item".
        return ForeverPages.Wrap("WoW Forever · " + Kind(s.Kind).ToLowerInvariant(), s.Name, Css + b);
    }

    // the prices as an inline SVG line with your looks as dots; hovering the chart shows the
    // nearest price, when, and how many were listed.
    private static string PriceChart(List<ObserverData.PricePoint> prices, List<ObserverData.Look> looks)
    {
        // With no price at all the line above already says so, and there is no chart to start.
        if (prices.Count == 0) return "";
        // A line needs two points, so a single price gets a sentence instead of a chart.
        if (prices.Count < 2)
            return "<p class=\"muted\">One price so far. The chart starts once the addon has seen it on two days.</p>";

        // The first and last points set the time range, which assumes the list runs oldest to
        // newest.
        var t0 = prices[0].At; var t1 = prices[^1].At;
        // The span is at least one second, so points that all share the same time do not make X
        // divide by zero.
        var span = Math.Max(1, (t1 - t0).TotalSeconds);
        const double w = 680, h = 200, left = 64, right = 16, top = 14, bottom = 28;
        // The scale adds headroom: prices of 1000 and 2000 give max=2160 and min=900. Y then maps
        // 2160 to 14 and 900 to 172, and X maps t0 to 64 and t1 to 664 in the 680-wide view.
        var max = prices.Max(p => p.Min) * 1.08;
        var min = Math.Max(0, prices.Min(p => p.Min) * 0.9);
        // When every price is equal to 0, the range would be zero and Y would divide by it, so it
        // is widened to one copper.
        if (max - min < 1) max = min + 1;
        double X(DateTime t) => left + (t - t0).TotalSeconds / span * (w - left - right);
        double Y(double v) => top + (1 - (v - min) / (max - min)) * (h - top - bottom);

        string F(double v) => v.ToString("F1", Inv);
        var points = string.Join(" ", prices.Select(p => F(X(p.At)) + "," + F(Y(p.Min))));

        var grid = new StringBuilder();
        for (var i = 0; i <= 2; i++)
        {
            // Three gridlines sit at the bottom, middle and top of the scale. Their labels
            // truncate to whole copper.
            var v = min + (max - min) * i / 2;
            grid.Append($"<line x1=\"{left}\" x2=\"{w - right}\" y1=\"{F(Y(v))}\" y2=\"{F(Y(v))}\" class=\"grid\"/>" +
                $"<text x=\"{left - 8}\" y=\"{F(Y(v) + 4)}\" class=\"axis\" text-anchor=\"end\">{H(Money((long)v))}</text>");
        }
        grid.Append($"<text x=\"{left}\" y=\"{h - 8}\" class=\"axis\">{H(t0.ToString("d MMM", Inv))}</text>" +
            $"<text x=\"{w - right}\" y=\"{h - 8}\" class=\"axis\" text-anchor=\"end\">{H(t1.ToString("d MMM", Inv))}</text>");

        // Looks outside the price range would fall outside the plot, so they are dropped.
        var dots = string.Join("", looks.Where(e => e.At >= t0 && e.At <= t1)
            .Select(e => $"<circle cx=\"{F(X(e.At))}\" cy=\"{F(Y(e.Price!.Value))}\" r=\"5\" class=\"look\"/>"));
        // These are the point positions and labels that the hover script searches. They are
        // computed with the same X and Y as the line, so the crosshair sits on it.
        var pts = System.Text.Json.JsonSerializer.Serialize(prices.Select(p => new {
            x = Math.Round(X(p.At), 1), y = Math.Round(Y(p.Min), 1),
            d = p.At.ToString("d MMM HH:mm", Inv), v = Money(p.Min), q = p.Listed }));

        // the same numbers for everyone who has JavaScript off or cannot easily hover the line:
        // the chart is a picture of a table, so it should also be one.
        var table = string.Join("", prices.AsEnumerable().Reverse().Select(p =>
            $"<tr><td>{H(p.At.ToString("d MMM HH:mm", Inv))}</td><td>{H(Money(p.Min))}</td><td>" +
            $"{(p.Listed is int n ? n.ToString("N0", Inv) : "")}</td></tr>"));

        // In this verbatim interpolated string, doubled braces are literal braces for the script.
        // The polygon closes the line down to the bottom of the scale to draw the shaded area, and
        // the transparent rect over the plot area receives the pointer events. The element ids are
        // fixed, which works because Subject draws one chart per page. The script converts the
        // pointer's x into view coordinates, picks the point nearest in x, and fills the tip with
        // textContent so the labels are not parsed as HTML.
        return $@"<h2>Price since you started looking</h2>
<p class=""muted"">The cheapest listing each day the addon saw it. Gold dots are your looks.</p>
<div class=""chart""><svg id=""pc"" viewBox=""0 0 {w} {h}"" width=""100%"">
  {grid}
  <polygon points=""{F(X(t0))},{F(Y(min))} {points} {F(X(t1))},{F(Y(min))}"" class=""wash""/>
  <polyline points=""{points}"" class=""pl""/>
  {dots}
  <line id=""cx"" y1=""{top}"" y2=""{h - bottom}"" class=""cross"" visibility=""hidden""/>
  <rect x=""{left}"" y=""0"" width=""{w - left - right}"" height=""{h}"" fill=""transparent"" id=""hit""/>
</svg><div id=""tip"" class=""tip""></div></div>
<details><summary>Every price seen</summary><table class=""looks""><tr><th>When</th><th>Cheapest</th><th>Listed</th></tr>{table}</table></details>
<script>
(function(){{
  var pts={pts}, svg=document.getElementById('pc'), cx=document.getElementById('cx'), tip=document.getElementById('tip');
  document.getElementById('hit').addEventListener('pointermove', function(ev){{
    var r=svg.getBoundingClientRect(), x=(ev.clientX-r.left)/r.width*{w}, best=pts[0];
    pts.forEach(function(p){{ if(Math.abs(p.x-x)<Math.abs(best.x-x)) best=p; }});
    cx.setAttribute('x1',best.x); cx.setAttribute('x2',best.x); cx.setAttribute('visibility','visible');
    tip.textContent=''; var b=document.createElement('b'); b.textContent=best.v; tip.appendChild(b);
    tip.appendChild(document.createTextNode('  '+best.d+(best.q?' · '+best.q+' listed':'')));
    tip.style.left=(best.x/{w}*r.width)+'px'; tip.style.display='block';
  }});
  document.getElementById('hit').addEventListener('pointerleave', function(){{ cx.setAttribute('visibility','hidden'); tip.style.display='none'; }});
}})();
</script>";
    }

    private static string Row(string? link, string title, string sub, (string Text, int Sign)? badge)
    {
        // The badge is green for a rise, red for a fall, and has no colour class for "no change".
        // Without a badge, the pill is left out.
        var pill = badge is var (t, sg) ? $"<span class=\"badge {(sg > 0 ? "up" : sg < 0 ? "down" : "")}\">{H(t)}</span>" : "";
        var inner = $"<span><b>{H(title)}</b><br><span class=\"muted\">{H(sub)}</span></span>{pill}";
        return link == null ? $"<div class=\"row\">{inner}</div>" : $"<a class=\"row\" href=\"mc-app://{link}\">{inner}</a>";
    }

    private static string H(string s) => ForeverPages.H(s);

    /// <summary>
    /// Both pages put this style block first. It covers the chart, the tooltip, the tables and the
    /// up and down badges.
    /// </summary>
    private const string Css = @"<style>
.chart{position:relative;margin-top:8px;max-width:680px}
svg .grid{stroke:#2A2A2A;stroke-width:1}
svg .axis{fill:#8A8A8A;font-size:11px;font-family:'Segoe UI',Arial,sans-serif}
svg .pl{fill:none;stroke:#C8952C;stroke-width:2;stroke-linejoin:round;stroke-linecap:round}
svg .wash{fill:#C8952C;opacity:.10}
svg .look{fill:#C8952C;stroke:#121212;stroke-width:2}
svg .cross{stroke:#6A6A6A;stroke-width:1}
.tip{display:none;position:absolute;top:-6px;transform:translateX(-50%);background:#242424;color:#E6E6E6;padding:5px 9px;border-radius:6px;font-size:12.5px;white-space:nowrap;pointer-events:none}
.tip b{color:#fff}
table.looks{width:100%;max-width:820px}
table.looks th{text-align:left;color:#8A8A8A;font-weight:600;font-size:12.5px;padding:6px 14px 6px 0}
table.looks td{font-size:13.5px;padding:6px 14px 6px 0;border-top:1px solid #222}
table.looks td:first-child{color:#E6E6E6}
details{margin-top:10px;font-size:13.5px;color:#B3B3B3}
summary{cursor:pointer}
.badge.up{background:#163420;color:#86EFAC}.badge.down{background:#3E181A;color:#FCA5A5}
input.ask{width:100%;max-width:640px;box-sizing:border-box;background:#1E1E1E;border:1px solid #333;color:#fff;border-radius:8px;padding:10px 12px;font-size:14px;font-family:inherit}
button.btn{border:0;cursor:pointer;font-family:inherit;margin-top:10px}
</style>";

    /// <summary>
    /// Appended to the end of the overview page, including the page shown when there is no data
    /// yet.
    /// </summary>
    private const string HowItWorks = "<h2>How it works</h2>\n<p>The Observer addon counts a look when you hold your mouse over something for a few seconds, or open an item in the auction house. It keeps where you were, the price it saw and how many you had, and guesses why you were looking from your professions and Forever's recipes. The guess is only a guess: in game, the addon's window (/mco) lets you say the real reason, and it keeps both.</p>\n<p>WoW only writes an addon's data at a /reload or when you log out, so these pages are as fresh as your last one.</p>";
}
