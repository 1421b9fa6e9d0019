using System;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using Microsoft.SharePoint.WebControls;
using Microsoft.SharePoint.WebPartPages;

using System.Web.UI;
using System.ComponentModel; //used for additional webpart properties


using System.Linq; //used for linq dataview
using System.Data.SqlClient; //used for SQL Connection


using System.Web;
using Microsoft.SharePoint.Utilities;


namespace AEBlogRollupWebpart
{
    public partial class AEBlogRollup : System.Web.UI.WebControls.WebParts.WebPart
    {
        //used for html parsing
        private string TruncateHtml(string input, int limit)
        {
            //parses html to get a "limit" length substring without cutting off random open tags, etc
            if(trace) { debugLog += "<br>truncating to " + limit;}

            //if you don't replace them with half-assed alternatives, the "  " crap won't work
            input = input.Replace("\t", " "); //tab -> space
            input = input.Replace("\r", " "); //carriage return -> space
            input = input.Replace("\n", " "); //newline -> space
            // A single Replace pass halves runs of spaces rather than removing them, so it repeats
            // until none are left. For example, four spaces become two, then one.
            while (input.IndexOf("  ") != -1) //2 spaces
            {
                input = input.Replace("  ", " ");
            }

            int openTagIndex = -1; //where the last opening html tag starts (including trailing <)
            // Starting at -1 makes every "closeTagIndex + 1" scan begin at index 0 on the first
            // pass.
            int closeTagIndex = -1; //where the last opening html tag ends (including trailing >)
            int charCount = 0; //how many non-html-tag characters encountered so far
            int numLoops = 0; //you never know when you're going to get an infinite loop... trap for this
            System.Collections.ArrayList openTagsToClose = new System.Collections.ArrayList(); //which opening html tags to close at the end of the substring
            string output = String.Empty; //the final result

            while (true)
            {
                //infinite-loop trap
                numLoops++;
                // Each pass consumes one tag, so input with more than 999 tags gets this message
                // instead, still followed by the ellipsis and any pending closing tags.
                if (numLoops > 999) { output = "Error: HTML too complex!"; break; }

                //get index of next opening tag (not smart enough to handle opening tags without closing tags, i.e. <img>, probably also can't handle spaces after the tag open, i.e. < div>... don't do this!)
                openTagIndex = input.IndexOf("<", closeTagIndex + 1);

                //if there are no more tag open signs, then we are in the last un-tagged block of text, close any tags at the end.
                if (openTagIndex == -1) { openTagIndex = input.Length; }

                //is the resulting text already == limit, then quit...
                if (charCount + HtmlLengthBetween(input, closeTagIndex + 1, openTagIndex) >= limit)
                {
                    //cut it off!!!
                    int charsLeft = limit - charCount;

                    //output will be original string from index 0 to closing tag sign index
                    output = input.Substring(0, closeTagIndex + 1);

                    //now append the trimmed version
                    output += HtmlSubString(input, closeTagIndex + 1, charsLeft);


                    // The output keeps every tag up to the last '>' intact, then adds charsLeft
                    // decoded characters of the following text.
                    break;
                }

                //if this is the last tag, we are into the final bit of un-tagged text, so just take it all and close up all open tags and we're done
                if (openTagIndex == input.Length)
                {
                    // The whole text fits within the limit: no ellipsis follows it below, only the
                    // closing tags.
                    output = input;
                    
                    break;
                }

                //increment the count of characters by the actual text characters between the last > sign and the next <
                charCount += HtmlLengthBetween(input, closeTagIndex + 1, openTagIndex);

                //get index of next closing tag sign >
                closeTagIndex = input.IndexOf(">", openTagIndex);

                // With no '>' after a '<', the output stops before that '<' so no partial tag is
                // emitted.
                if (closeTagIndex == -1) { output = input.Substring(0, openTagIndex); break; } //a closing tag sign is required...

                //add this html opening tag to the list if it's not self-enclosed i.e. <br/>
                if (input[closeTagIndex - 1] != '/')
                {
                    int firstSpaceIndex = input.IndexOf(" ", openTagIndex);
                    if (firstSpaceIndex == -1 || firstSpaceIndex > closeTagIndex) { firstSpaceIndex = closeTagIndex; }
                    // The tag name runs up to the first space or the '>', so "<a href=x>" yields
                    // "a".
                    string opentag = input.Substring(openTagIndex + 1, firstSpaceIndex - openTagIndex - 1);

                    if (opentag.StartsWith("/"))
                    {
                        //is this a close tag?
                        opentag = opentag.Substring(1); //remove the /
                        int startIndex = openTagsToClose.LastIndexOf(opentag); //get index of last occurence in list
                        if (startIndex >= 0) //ignore close tags that were never opened
                        {
                            // A close tag drops its latest match and everything opened after it,
                            // so [div, p, b] with "</p>" leaves [div].
                            openTagsToClose.RemoveRange(startIndex, openTagsToClose.Count - startIndex); //remove from that index onwards.
                        }
                    }
                    else
                    {
                        openTagsToClose.Add(opentag); //append the tag name to the list
                    }
                }
            }

            if(trace) { debugLog += "<br>truncated:" + numLoops; }

            //close any open tags in reverse order
            if (output != input) output += "... ";
            // Tags must close innermost first, so [div, p] becomes "</p></div>".
            openTagsToClose.Reverse();
            foreach (string tagname in openTagsToClose)
            {
                output += "</" + tagname + ">";
            }

            return output;
        }

        //count the length of the string between html tags, ignoring trailing whitespace & newlines/tabs, counting &lt;/&gt;/&apos; etc as single characters
        private int HtmlLengthBetween(string input, int start, int end)
        {
            // Whitespace next to tags is trimmed and never counted.
            string t = input.Substring(start, end - start).Trim();
            if (String.IsNullOrEmpty(t)) { return 0; } //optimise a bit here

            //decode html entities without decoding opening tags... this might be a BAD hack.
            string decoded = HttpUtility.HtmlDecode(t);
            // Entities are measured after decoding, so "&amp;" counts as one character.
            return decoded.Length;
        }

        private string HtmlSubString(string input, int start, int length)
        {
            //strip the &amp; off bits
            string decoded = HttpUtility.HtmlDecode(input.Substring(start).Trim());
            // The cut is taken on decoded text and then re-encoded, so an entity is never split in
            // half.
            return HttpUtility.HtmlEncode(decoded.Substring(0, length));
        }
    }
}
