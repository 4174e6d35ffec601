/*
 * Turns markdown-style links inside attributed strings into link attributes and reads those links
 * back. Reference links written [text][Name] have Name parsed as a UserLink and mapped to a URL
 * through a static LinkCommandFactory; inline links written [text](url) use url as-is, as a
 * directory URL. ConvertToLinkedString collapses each match to its text, then HyperLinkFromString
 * marks that text with a link attribute and a single underline. MarkdownUrls yields matches last
 * to first, so each replacement leaves the ranges of the matches still to come valid.
 */
using System;
using System.Collections.Generic;
using MonoMac.Foundation;
using System.Text.RegularExpressions;
using MonoMac.AppKit;
using SolraBex.Configuration;
using SolraBex.Diagnostics.Logging;
using SolraBex.Utility;

namespace SolraBex
{
    public static class MarkdownExtensions
    {
        /// <summary>
        /// Used here only to turn UserLink values into URLs; the two actions passed in do nothing.
        /// </summary>
        private static readonly LinkCommandFactory _linkCommandFactory = new LinkCommandFactory(UserLinks.LinkFormats, url => { }, _ => { });
        /// <summary>
        /// Group 1 is the visible text and group 2 the reference name, which may be empty, as in
        /// [text][].
        /// </summary>
        private static readonly Regex _markdownReferenceLinkRegex = new Regex(@"\[([^\]]+)\]\[([^\]]*)\]", RegexOptions.IgnoreCase);
        /// <summary>
        /// Group 1 is the visible text and group 2 the URL between the parentheses.
        /// </summary>
        private static readonly Regex _markdownInlineLinkRegex = new Regex(@"\[([^\]]+)\]\(([^\)]*)\)", RegexOptions.IgnoreCase);

        private static readonly Logger _log = LogManager.GetLogger(typeof(MarkdownExtensions));

        /// <summary>
        /// MarkdownArea spans the whole markdown including brackets; ClickableArea is where Text
        /// sits once MarkdownArea has been replaced by it.
        /// </summary>
        private struct UrlMatch
        {
            public string Url;
            public NSRange MarkdownArea;
            public string Text;
            public NSRange ClickableArea;

            public UrlMatch(string url, NSRange markdownArea, string text, NSRange clickArea)
            {
                this.Url = url;
                this.MarkdownArea = markdownArea;
                this.Text = text;
                this.ClickableArea = clickArea;
            }
        }

        private static class LogEvents
        {
            public static readonly LogEventTemplate GetUrlError =
                new LogEventTemplate.Builder
                {
                    Level = Level.Error,
                    Name = "GetUrlError",
                }.Build();
        }

        public static NSMutableAttributedString HyperLinkFromString(this NSAttributedString text, string path, bool isDir = false)
        {
            return text.HyperLinkFromString(new NSRange(0, text.Length), path, isDir);
        }

        public static NSMutableAttributedString HyperLinkFromString(this NSAttributedString text, NSRange range, string path, bool isDir = false)
        {
            // Works on a mutable copy, leaving the passed text unchanged.
            var attrString = new NSMutableAttributedString(text);
            attrString.HyperLinkFromString(range, path, isDir);
            return attrString;
        }

        public static NSMutableAttributedString HyperLinkFromString(this NSMutableAttributedString attrString, string path, bool isDir = false)
        {
            return attrString.HyperLinkFromString(new NSRange(0, attrString.Length), path, isDir);
        }

        /// <summary>
        /// Edits are batched between BeginEditing and EndEditing, the latter in finally so it runs
        /// on both the normal and the fallback path. A null path becomes empty and is trimmed
        /// before the NSUrl is built; if anything in the try throws, the error is logged and the
        /// fixed home URL is linked and underlined over the same range instead.
        /// </summary>
        public static NSMutableAttributedString HyperLinkFromString(this NSMutableAttributedString attrString, NSRange range, string path, bool isDir = false)
        {
            attrString.BeginEditing();
            try
            {
                path = (path ?? string.Empty).Trim();
                var linkUrl = isDir ? new NSUrl(path, isDirectory: true) : new NSUrl(path);

                attrString.AddAttribute(NSAttributedString.LinkAttributeName, linkUrl, range);

                var attributes = new NSStringAttributes
                {
                    UnderlineStyle = (int)NSUnderlineStyle.Single
                };
                attrString.AddAttributes(attributes, range);
                return attrString;
            }
            catch (Exception e)
            {
                var linkUrl = new NSUrl("https://www.storage-home.example/home");
                _log.Event(LogEvents.GetUrlError, e);
                attrString.AddAttribute(NSAttributedString.LinkAttributeName, linkUrl, range);

                var attributes = new NSStringAttributes
                {
                    UnderlineStyle = (int)NSUnderlineStyle.Single
                };
                attrString.AddAttributes(attributes, range);
                return attrString;
            }
            finally
            {
                attrString.EndEditing();
            }
        }

        /// <summary>
        /// Reference links are handled before inline links, and the inline pass matches against the
        /// string already rewritten. Example: in "See [docs](x)" the match is (4,9) and "docs"
        /// starts at index 5, so after replacement the clickable range is (4,4) and "docs" links to
        /// x.
        /// </summary>
        public static NSMutableAttributedString ConvertToLinkedString(this NSAttributedString text)
        {
            var attrString = new NSMutableAttributedString(text);
            {
                var matches = _markdownReferenceLinkRegex.Matches(attrString.Value);
                foreach (var match in MarkdownUrls(matches))
                {
                    // Unknown names and Callback yield an empty string, which is still passed on
                    // as the path.
                    var url = GetUrlFromEnumDescription(match.Url);
                    attrString.Replace(match.MarkdownArea, match.Text);
                    attrString = attrString.HyperLinkFromString(match.ClickableArea, url);
                }
            }
            {
                var matches = _markdownInlineLinkRegex.Matches(attrString.Value);
                foreach (var match in MarkdownUrls(matches))
                {
                    attrString.Replace(match.MarkdownArea, match.Text);
                    attrString = attrString.HyperLinkFromString(match.ClickableArea, match.Url, isDir: true);
                }
            }
            return attrString;
        }

        /// <summary>
        /// Reads raw markdown, not link attributes: reference links last to first, then inline
        /// links last to first, with unresolved reference names giving empty strings.
        /// </summary>
        public static string[] GetHyperlinks(this NSAttributedString text)
        {
            var linksCollection = new List<string>();

            {
                var matches = _markdownReferenceLinkRegex.Matches(text.Value);
                foreach (var match in MarkdownUrls(matches))
                {
                    linksCollection.Add(GetUrlFromEnumDescription(match.Url));
                }
            }
            {
                var matches = _markdownInlineLinkRegex.Matches(text.Value);
                foreach (var match in MarkdownUrls(matches))
                {
                    linksCollection.Add(match.Url);
                }
            }
            return linksCollection.ToArray();
        }

        /// <summary>
        /// Steps one character at a time from startIndex and returns the first link found, or null
        /// if there is none at or after startIndex.
        /// </summary>
        public static NSUrl GetHyperlink(this NSAttributedString attrText, int startIndex = 0)
        {
            NSRange range;
            NSUrl url = null;
            var current = startIndex;
            while (url == null && current < attrText.Length)
            {
                url = attrText.GetAttribute(NSAttributedString.LinkAttributeName, current++, out range) as NSUrl;
            }

            return url;
        }

        public static bool HasHyperlinks(this NSAttributedString attrText)
        {
            return GetHyperlink(attrText) != null;
        }

        /// <summary>
        /// Checks plain markdown text rather than attributes; returning inside the loop means any
        /// single yielded match is enough.
        /// </summary>
        public static bool HasHyperlinks(string text)
        {
            {
                var matches = _markdownReferenceLinkRegex.Matches(text);
                foreach (var match in MarkdownUrls(matches))
                {
                    return true;
                }
            }
            {
                var matches = _markdownInlineLinkRegex.Matches(text);
                foreach (var match in MarkdownUrls(matches))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Expects a non-null url and tests only its absolute string.
        /// </summary>
        public static bool IsNullOrEmpty(this NSUrl url)
        {
            return string.IsNullOrEmpty(url.AbsoluteString);
        }

        /// <summary>
        /// Walking from the last match back means a Replace at a later position cannot shift the
        /// indexes of earlier matches. Only a group whose first capture is a Match object yields an
        /// entry; Regex indexes and NSRange both count UTF-16 code units, so the ranges line up.
        /// </summary>
        private static IEnumerable<UrlMatch> MarkdownUrls(MatchCollection matches)
        {
            for (var i = matches.Count - 1; i >= 0; i--)
            {
                foreach (Group group in matches[i].Groups)
                {
                    var match = group.Captures[0] as Match;
                    if (match == null)
                        continue;

                    var captures = match.Groups;
                    yield return new UrlMatch(
                        captures[2].Value,
                        new NSRange(captures[0].Index, captures[0].Length),
                        captures[1].Value,
                        new NSRange(captures[1].Index - 1, captures[1].Length)
                    );
                }
            }
        }

        /// <summary>
        /// Enum.TryParse here is case-sensitive and also accepts numeric strings.
        /// </summary>
        private static string GetUrlFromEnumDescription(string enumDescription)
        {
            UserLink link;
            return (Enum.TryParse(enumDescription, out link) && link != UserLink.Callback)
                ? _linkCommandFactory.GetUrl(link)
                : string.Empty;
        }
    }
}
