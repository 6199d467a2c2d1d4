/*
 * Converts a small Markdown subset into a WPF FlowDocument with theme-bound fonts and colors.
 * Lines are read one at a time into a pending paragraph or bullet, and local flush helpers turn
 * these into blocks when a blank line, heading, new bullet or plain text ends them. AddInlines
 * resolves bold and code spans; everything else stays literal text. An optional localized title
 * and intro replace the lines before the first "## " heading.
 */
using System.Text;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Media;

namespace Pelbezo.App.Views.Settings;

/// <summary>
/// Tiny Markdown renderer for release-owned notices: headings, paragraphs, bullet lists, bold
/// and code spans. No HTML is interpreted.
/// </summary>
static partial class NoticeDocument
{
	public static FlowDocument Build( string markdown, string? localizedTitle = null, string? localizedIntro = null, bool rightToLeft = false )
	{
		// The document stays left to right; only the localized title and intro take the
		// rightToLeft direction.
		var doc = new FlowDocument
		          {
			          PagePadding = new Thickness( 24, 18, 24, 24 ),
			          FlowDirection = FlowDirection.LeftToRight,
			          TextAlignment = TextAlignment.Left,
			          IsHyphenationEnabled = false,
		          };
		// Resource references let fonts and colors follow theme resource changes after the
		// document is built.
		doc.SetResourceReference( FlowDocument.FontFamilyProperty, "Font.UI" );
		doc.SetResourceReference( FlowDocument.FontSizeProperty, "FontSize.Body" );
		doc.SetResourceReference( FlowDocument.ForegroundProperty, "Text.Primary" );
		doc.Background = Brushes.Transparent;
		var paragraph = new StringBuilder();
		var bullet = new StringBuilder();
		List? list = null;

		void FlushParagraph()
		{
			if ( paragraph.Length == 0 )
				return;
			var p = new Paragraph { Margin = new Thickness( 0, 0, 0, 12 ) };
			AddInlines( p.Inlines, paragraph.ToString() );
			doc.Blocks.Add( p );
			paragraph.Clear();
		}

		void FlushBullet()
		{
			// A pending bullet with no open list adds nothing.
			if ( bullet.Length == 0 || list is null )
				return;
			var p = new Paragraph { Margin = new Thickness( 0, 0, 0, 4 ) };
			AddInlines( p.Inlines, bullet.ToString() );
			list.ListItems.Add( new ListItem( p ) );
			bullet.Clear();
		}

		void FlushList()
		{
			// The pending bullet is flushed first so the last item is not lost when the list
			// closes.
			FlushBullet();
			if ( list is null )
				return;
			doc.Blocks.Add( list );
			list = null;
		}

		var lines = markdown.ReplaceLineEndings( "\n" ).Split( '\n' );
		int firstContent = 0;
		if ( !string.IsNullOrWhiteSpace( localizedTitle ) )
		{
			var firstHeading = Array.FindIndex( lines, l => l.StartsWith( "## ", StringComparison.Ordinal ) );
			if ( firstHeading > 0 )
				firstContent = firstHeading; // replace the English title/intro; keep provenance and sections
			var direction = rightToLeft ? FlowDirection.RightToLeft : FlowDirection.LeftToRight;
			var title = new Paragraph( new Run( localizedTitle ) )
			            {
				            FontWeight = FontWeights.SemiBold,
				            Margin = new Thickness( 0, 0, 0, 12 ),
				            FlowDirection = direction
			            };
			title.SetResourceReference( TextElement.FontSizeProperty, "FontSize.Headline" );
			doc.Blocks.Add( title );
			if ( !string.IsNullOrWhiteSpace( localizedIntro ) )
				doc.Blocks.Add( new Paragraph( new Run( localizedIntro ) )
				                {
					                Margin = new Thickness( 0, 0, 0, 12 ),
					                FlowDirection = direction
				                } );
		}

		foreach ( var raw in lines.Skip( firstContent ) )
		{
			var line = raw.TrimEnd();
			if ( line.Length == 0 )
			{
				FlushParagraph();
				FlushList();
				continue;
			}
			var heading = HeadingRegex().Match( line );
			if ( heading.Success )
			{
				FlushParagraph();
				FlushList();
				// Group 1 is the run of '#' and sets the level. The first flag drops the top
				// margin when the heading opens the document. A line like "#### x" does not match
				// and becomes paragraph text.
				doc.Blocks.Add( Heading( heading.Groups[ 2 ].Value, heading.Groups[ 1 ].Length, doc.Blocks.Count == 0 ) );
				continue;
			}
			if ( line.StartsWith( "- ", StringComparison.Ordinal ) || line.StartsWith( "* ", StringComparison.Ordinal ) )
			{
				FlushParagraph();
				FlushBullet();
				list ??= new List { MarkerStyle = TextMarkerStyle.Disc, Margin = new Thickness( 0, 0, 0, 12 ), Padding = new Thickness( 18, 0, 0, 0 ) };
				bullet.Append( line[ 2.. ].Trim() );
				continue;
			}
			// An indented line continues a pending bullet, joined with a space.
			if ( bullet.Length > 0 && raw.StartsWith( "  ", StringComparison.Ordinal ) )
			{
				bullet.Append( ' ' ).Append( line.Trim() );
				continue;
			}
			// Plain text closes any open list, and consecutive lines join into one paragraph with
			// spaces.
			FlushList();
			if ( paragraph.Length > 0 )
				paragraph.Append( ' ' );
			paragraph.Append( line.Trim() );
		}
		// Flushes whatever is pending when the input ends without a blank line.
		FlushParagraph();
		FlushList();
		return doc;
	}

	static Paragraph Heading( string text, int level, bool first )
	{
		// Top margin is 0 for the first block, 20 for level 2 and 12 otherwise; bottom margin is
		// 12 for level 1 and 8 otherwise. Level 3 uses the body size.
		var p = new Paragraph { FontWeight = FontWeights.SemiBold, Margin = new Thickness( 0, first ? 0 : level == 2 ? 20 : 12, 0, level == 1 ? 12 : 8 ) };
		AddInlines( p.Inlines, text.Trim() );
		p.SetResourceReference( TextElement.FontSizeProperty, level switch { 1 => "FontSize.Headline", 2 => "FontSize.Section", _ => "FontSize.Body" } );
		return p;
	}

	static void AddInlines( InlineCollection inlines, string text )
	{
		int at = 0;
		// at marks the end of the last match, and the text between matches becomes plain runs. For
		// example, "Use `x` now" gives "Use ", a code run x, and " now".
		foreach ( Match match in InlineRegex().Matches( text ) )
		{
			if ( match.Index > at )
				inlines.Add( new Run( text[ at..match.Index ] ) );
			if ( match.Groups[ "bold" ].Success )
				inlines.Add( new Bold( new Run( match.Groups[ "bold" ].Value ) ) );
			else
			{
				var code = new Run( match.Groups[ "code" ].Value );
				code.SetResourceReference( TextElement.FontFamilyProperty, "Font.Mono" );
				code.SetResourceReference( TextElement.FontSizeProperty, "FontSize.Small" );
				inlines.Add( code );
			}
			at = match.Index + match.Length;
		}
		if ( at < text.Length )
			inlines.Add( new Run( text[ at.. ] ) );
	}

	[GeneratedRegex( @"^(#{1,3})\s+(.+)$" )]
	private static partial Regex HeadingRegex();

	/// <summary>
	/// Bold text cannot contain '*' and code cannot contain '`', so "**a*b**" stays literal.
	/// </summary>
	[GeneratedRegex( @"\*\*(?<bold>[^*]+)\*\*|`(?<code>[^`]+)`" )]
	private static partial Regex InlineRegex();
}
