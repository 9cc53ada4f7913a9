/*
 * Turns an error response of the form "HTTP nnn: body" into a Refusal, then maps known server
 * messages to the result of I18n.Tr or I18n.TrF, keyed on the status together with the message.
 * Read checks the fixed status prefix, trims a trailing Retry-After line, validates the body with
 * the recursive JsonValid reader, and then pulls top-level members with the shallow Members
 * scanner, whose raw value slices JsonString decodes. TrRefusal takes whichever of detail text,
 * detail object error code or top-level error code Read filled, and routes it to an exact-match
 * table or to a regex-built template matcher. The series and bet label helpers separately
 * recognise a few English labels that carry one count and pass that count to I18n.TrF, returning
 * any other label as given. The class holds no fields, and every method works only on its
 * arguments.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.RegularExpressions;
using System.Collections;
using UnityEngine;
using UnityEngine.Networking;
using Photon.Pun;
using BepInEx;
using BepInEx.Bootstrap;
using HarmonyLib;

namespace CompetitiveRounds
{
    // === Refusal-response reader ===

    internal static class ServerTextRules
    {
        /// <summary>
        /// Result of Read. Status is always set. At most one of Detail, DetailError and Error is
        /// filled, and all three stay null when the body isn't JSON or lacks the expected members.
        /// </summary>
        internal sealed class Refusal
        {
            /// <summary>
            /// HTTP status in the range 400 to 599, parsed from the three characters after "HTTP ".
            /// </summary>
            internal int Status;
            /// <summary>
            /// Set when the body's detail member is a JSON string; holds its decoded text.
            /// </summary>
            internal string Detail;
            /// <summary>
            /// Set when detail is an object whose error member is a string, e.g.
            /// {"detail":{"error":"music_purchase_requires_update"}}.
            /// </summary>
            internal string DetailError;
            /// <summary>
            /// Set only when the body has no detail member at all and its top-level error member is
            /// a string.
            /// </summary>
            internal string Error;
        }

        /// <summary>
        /// Expects exactly "HTTP " + three digits + ": " + body. For example, "HTTP 404:
        /// {"detail":"Player not found"}" gives Status 404 and Detail "Player not found". Returns
        /// null when the prefix is malformed or the status is outside 400 to 599.
        /// </summary>
        internal static Refusal Read(string resp)
        {
            // The fixed layout puts the colon at index 8 and the space at index 9, so text shorter
            // than ten characters can't hold the prefix.
            if (string.IsNullOrEmpty(resp) || resp.Length < 10 || !resp.StartsWith("HTTP ", StringComparison.Ordinal)
                || resp[8] != ':' || resp[9] != ' ')
            {
                return null;
            }
            int status;
            // NumberStyles.None admits digits only, so a sign or space among the three status
            // characters fails the parse. Statuses below 400 also give null.
            if (!int.TryParse(resp.Substring(5, 3), NumberStyles.None, CultureInfo.InvariantCulture, out status)
                || status < 400 || status > 599)
            {
                return null;
            }
            string body = resp.Substring(10);
            // Text from the last "\nRetry-After: " onward is cut off, because an appended header
            // line would make the body fail JSON validation.
            int retry = body.LastIndexOf("\nRetry-After: ", StringComparison.Ordinal);
            if (retry >= 0)
            {
                body = body.Substring(0, retry);
            }
            var refusal = new Refusal { Status = status };
            // Bodies that aren't JSON, such as plain text, still report their status, so a caller
            // can act on the code alone.
            if (!JsonValid(body))
            {
                return refusal;
            }
            Dictionary<string, string> members;
            // Members rejects non-object bodies and duplicate keys. An array body, or one naming
            // detail twice, therefore gives a status-only Refusal.
            if (!Members(body, out members))
            {
                return refusal;
            }
            string value;
            string s;
            // Detail takes precedence. Once it exists, error is never consulted, even if detail is
            // neither a string nor an object with a string error.
            if (members.TryGetValue("detail", out value))
            {
                if (JsonString(value, out s))
                {
                    refusal.Detail = s;
                }
                else
                {
                    Dictionary<string, string> inner;
                    // The raw value text kept by Members is parsed again as an object, and its own
                    // error member supplies DetailError.
                    if (Members(value, out inner) && inner.TryGetValue("error", out value)
                        && JsonString(value, out s))
                    {
                        refusal.DetailError = s;
                    }
                }
            }
            else if (members.TryGetValue("error", out value) && JsonString(value, out s))
            {
                refusal.Error = s;
            }
            return refusal;
        }

        /// <summary>
        /// True only when the response parses, its status equals status exactly, and detail.error
        /// equals code by ordinal comparison. A top-level error or a plain-text detail never
        /// matches.
        /// </summary>
        internal static bool IsDetailError(string resp, int status, string code)
        {
            Refusal r = Read(resp);
            return r != null && r.Status == status && r.DetailError != null
                && string.Equals(r.DetailError, code, StringComparison.Ordinal);
        }

        /// <summary>
        /// Tests the three message forms in the same order Read fills them. Returns null for
        /// unparseable responses and for any message no table knows, so callers need their own
        /// fallback text.
        /// </summary>
        internal static string TrRefusal(string resp)
        {
            Refusal r = Read(resp);
            if (r == null)
            {
                return null;
            }
            if (r.Detail != null)
            {
                return TrRefusalDetail(r.Status, r.Detail);
            }
            if (r.DetailError != null)
            {
                return TrRefusalObject(r.Status, r.DetailError);
            }
            if (r.Error != null)
            {
                return TrMiddleware(r.Status, r.Error);
            }
            return null;
        }

        private static string TrRefusalObject(int status, string code)
        {
            // The only recognised pair is status 426 with music_purchase_requires_update. The key
            // joins status and code with a bar.
            if (status + "|" + code == "426|music_purchase_requires_update")
            {
                return I18n.Tr("This album requires a newer mod version");
            }
            return null;
        }

        private static string TrMiddleware(int status, string code)
        {
            // One code may be accepted under several statuses: rate_limited works with 429 or 503.
            // A known code under an unlisted status, such as "500|forbidden", returns null.
            string key = status + "|" + code;
            if (key == "403|forbidden") return I18n.Tr("forbidden");
            if (key == "413|payload_too_large") return I18n.Tr("payload_too_large");
            if (key == "429|rate_limited") return I18n.Tr("rate_limited");
            if (key == "503|rate_limited") return I18n.Tr("rate_limited");
            if (key == "503|maintenance") return I18n.Tr("maintenance");
            return null;
        }

        /// <summary>
        /// Exact status|text pairs are tried first, then templates with holes, each gated on its
        /// status. The server text must match character for character, including em dashes and
        /// final punctuation, or the method returns null.
        /// </summary>
        private static string TrRefusalDetail(int status, string d)
        {
            // Empty detail text returns null before any key is built.
            if (string.IsNullOrEmpty(d)) return null;
            string key = status + "|" + d;
            string[] a;
            // Because the status is part of the key, the same English text under another status is
            // not matched: "500|Player not found" returns null.
            if (key == "404|Player not found") return I18n.Tr("Player not found");
            if (key == "410|Account deleted") return I18n.Tr("Account deleted");
            if (key == "404|Item not found") return I18n.Tr("Item not found");
            if (key == "409|This cosmetic is approved but has not shipped in the mod yet")
                return I18n.Tr("This cosmetic is approved but has not shipped in the mod yet");
            if (key == "409|This album requires a newer mod version")
                return I18n.Tr("This album requires a newer mod version");
            if (key == "409|This item requires a newer mod version")
                return I18n.Tr("This item requires a newer mod version");
            if (key == "403|Unlocked by achievement, not purchasable")
                return I18n.Tr("Unlocked by achievement, not purchasable");
            if (key == "403|This artist has restricted you from buying their items")
                return I18n.Tr("This artist has restricted you from buying their items");
            if (key == "409|Not for sale yet — the artist hasn't opened sales")
                return I18n.Tr("Not for sale yet — the artist hasn't opened sales");
            if (key == "409|Sold out") return I18n.Tr("Sold out");
            if (key == "402|Insufficient gold") return I18n.Tr("Insufficient gold");
            if (key == "403|Not an artist account") return I18n.Tr("Not an artist account");
            if (key == "403|Not your item") return I18n.Tr("Not your item");
            if (key == "400|Name can't be empty") return I18n.Tr("Name can't be empty");
            if (key == "400|render_scale must be between 0.50 and 2.25")
                return I18n.Tr("render_scale must be between 0.50 and 2.25");
            if (key == "400|placement is outside the character editor limit")
                return I18n.Tr("placement is outside the character editor limit");
            if (key == "400|name too short (letters/numbers/spaces only)")
                return I18n.Tr("name too short (letters/numbers/spaces only)");
            if (key == "400|frame PNG missing or too large") return I18n.Tr("frame PNG missing or too large");
            if (key == "404|submission not found") return I18n.Tr("submission not found");
            if (key == "409|submission is not accepting frames")
                return I18n.Tr("submission is not accepting frames");
            if (key == "409|submission is not finalizable") return I18n.Tr("submission is not finalizable");
            if (key == "400|GIF is missing") return I18n.Tr("GIF is missing");
            if (key == "400|not a GIF file") return I18n.Tr("not a GIF file");
            if (key == "400|GIF has no transparent background — export it with transparency, or the cosmetic renders as a solid square.")
                return I18n.Tr("GIF has no transparent background — export it with transparency, or the cosmetic renders as a solid square.");
            if (key == "404|Cosmetic submission not found") return I18n.Tr("Cosmetic submission not found");
            if (key == "503|This node serves reads only; writes are handled by the primary. Seeing this means a request reached the standby that should not have.")
                return I18n.Tr("This node serves reads only; writes are handled by the primary. Seeing this means a request reached the standby that should not have.");
            if (key == "409|Denied artwork cannot be reopened by a placement change")
                return I18n.Tr("Denied artwork cannot be reopened by a placement change");
            if (key == "409|Placement changed since this preview; reload it and try again")
                return I18n.Tr("Placement changed since this preview; reload it and try again");
            if (key == "429|Too many cosmetic changes are already awaiting review")
                return I18n.Tr("Too many cosmetic changes are already awaiting review");
            if (key == "400|PNG payload is missing or too large")
                return I18n.Tr("PNG payload is missing or too large");
            if (key == "400|Invalid PNG data") return I18n.Tr("Invalid PNG data");
            if (key == "404|Artist-owned face cosmetic not found")
                return I18n.Tr("Artist-owned face cosmetic not found");
            if (key == "409|This cosmetic has not shipped yet; adjust its existing submission instead")
                return I18n.Tr("This cosmetic has not shipped yet; adjust its existing submission instead");
            if (key == "409|Music albums have no stock — they are unlimited by design")
                return I18n.Tr("Music albums have no stock — they are unlimited by design");
            if (key == "409|This cosmetic has not shipped in the mod yet; stock stays closed until it does")
                return I18n.Tr("This cosmetic has not shipped in the mod yet; stock stays closed until it does");
            if (key == "409|This cosmetic has not shipped in the mod yet and cannot be gifted")
                return I18n.Tr("This cosmetic has not shipped in the mod yet and cannot be gifted");
            // This longer "Player not found — …" message is its own key. Matching is whole-string,
            // never by prefix, so the short entry above doesn't catch it.
            if (key == "404|Player not found — they need to have used the mod once")
                return I18n.Tr("Player not found — they need to have used the mod once");
            if (key == "409|This item requires a newer mod version than the recipient has used; they need to update the mod first")
                return I18n.Tr("This item requires a newer mod version than the recipient has used; they need to update the mod first");
            if (key == "409|Sold out — raise the stock cap first")
                return I18n.Tr("Sold out — raise the stock cap first");
            if (key == "400|not a PNG file") return I18n.Tr("not a PNG file");
            if (key == "400|PNG has no transparent background — export with an alpha layer")
                return I18n.Tr("PNG has no transparent background — export with an alpha layer");
            if (key == "400|PNG is too large once re-encoded — reduce its complexity")
                return I18n.Tr("PNG is too large once re-encoded — reduce its complexity");
            if (key == "400|PNG has an implausible number of chunks")
                return I18n.Tr("PNG has an implausible number of chunks");
            if (key == "400|truncated PNG (chunk header runs past end of file)")
                return I18n.Tr("truncated PNG (chunk header runs past end of file)");
            if (key == "400|malformed PNG (invalid chunk type)")
                return I18n.Tr("malformed PNG (invalid chunk type)");
            if (key == "400|malformed PNG (chunk length runs past end of file)")
                return I18n.Tr("malformed PNG (chunk length runs past end of file)");
            if (key == "400|malformed PNG (IHDR is not the first chunk)")
                return I18n.Tr("malformed PNG (IHDR is not the first chunk)");
            if (key == "400|malformed PNG (no IEND chunk)") return I18n.Tr("malformed PNG (no IEND chunk)");
            if (key == "401|session_required") return I18n.Tr("session_required");
            if (key == "403|Invalid signature") return I18n.Tr("Invalid signature");
            if (key == "403|service_account_forbidden") return I18n.Tr("service_account_forbidden");
            if (key == "400|expected_price_required") return I18n.Tr("expected_price_required");
            if (key == "400|scale and offsets must be numbers") return I18n.Tr("scale and offsets must be numbers");
            if (key == "400|scale and offsets must be finite") return I18n.Tr("scale and offsets must be finite");
            if (key == "400|Invalid signature version") return I18n.Tr("Invalid signature version");
            if (key == "400|Unsupported signature version") return I18n.Tr("Unsupported signature version");
            if (key == "400|Signed placement integers are required") return I18n.Tr("Signed placement integers are required");
            if (key == "400|Valid upload_request_id is required") return I18n.Tr("Valid upload_request_id is required");
            if (key == "400|Signed animation fields are required")
                return I18n.Tr("Signed animation fields are required");
            if (key == "400|anim_fps must be 0.5-15") return I18n.Tr("anim_fps must be 0.5-15");
            if (key == "400|frames_hash must be sha256 hex") return I18n.Tr("frames_hash must be sha256 hex");
            if (key == "400|slot must be eyes, mouth or detail") return I18n.Tr("slot must be eyes, mouth or detail");
            if (key == "400|png_base64 is not valid base64") return I18n.Tr("png_base64 is not valid base64");
            if (key == "400|submission_id and frame_no are required")
                return I18n.Tr("submission_id and frame_no are required");
            if (key == "400|frame png_base64 is not valid base64") return I18n.Tr("frame png_base64 is not valid base64");
            if (key == "400|submission_id is required") return I18n.Tr("submission_id is required");
            if (key == "400|gif_base64 is not valid base64") return I18n.Tr("gif_base64 is not valid base64");
            if (key == "400|Invalid placement request") return I18n.Tr("Invalid placement request");
            if (key == "400|Invalid placement revision") return I18n.Tr("Invalid placement revision");
            if (key == "400|Invalid catalog placement request") return I18n.Tr("Invalid catalog placement request");
            if (key == "400|Cosmetic slot does not match its catalog SKU")
                return I18n.Tr("Cosmetic slot does not match its catalog SKU");
            if (key == "400|PNG hash does not match the payload") return I18n.Tr("PNG hash does not match the payload");
            if (key == "503|HMAC not configured") return I18n.Tr("HMAC not configured");
            if (key == "503|session_check_unavailable") return I18n.Tr("session_check_unavailable");
            if (key == "503|service_policy_unavailable") return I18n.Tr("service_policy_unavailable");
            if (key == "503|image_processing_unavailable") return I18n.Tr("image_processing_unavailable");
            if (key == "503|gif_processing_unavailable") return I18n.Tr("gif_processing_unavailable");
            if (key == "503|read_gate_unavailable") return I18n.Tr("read_gate_unavailable");
            // The same status and text also appear in TrMiddleware; here they arrive as a detail
            // string rather than a top-level error code.
            if (key == "429|rate_limited") return I18n.Tr("rate_limited");
            if (key == "503|session_replication_pending") return I18n.Tr("session_replication_pending");
            if (key == "401|player_session_required") return I18n.Tr("player_session_required");
            if (key == "401|operator_key_invalid") return I18n.Tr("operator_key_invalid");
            if (key == "401|read_credential_required") return I18n.Tr("read_credential_required");
            if (key == "403|internal_key_required") return I18n.Tr("internal_key_required");
            // Templates come after the exact table, so a bare "Insufficient gold" is caught above.
            // Only text with amounts reaches here: "Insufficient gold: have 12, need 40" captures
            // ["12","40"] for I18n.TrF.
            if (status == 402 && RefusalTemplate(d, "Insufficient gold: have {0}, need {1}", false, out a))
            {
                return I18n.TrF("Insufficient gold: have {0}, need {1}", a);
            }
            if (status == 429 && RefusalTemplate(d, "{0} submissions already awaiting review — wait for those first",
                    false, out a))
            {
                return I18n.TrF("{0} submissions already awaiting review — wait for those first", a);
            }
            // Only {0} is a hole here. The 1,600,000 and its commas are literal text the detail
            // must contain.
            if (status == 400 && RefusalTemplate(d, "PNG missing or too large ({0} MB, 1,600,000 base64 characters max)",
                    false, out a))
            {
                return I18n.TrF("PNG missing or too large ({0} MB, 1,600,000 base64 characters max)", a);
            }
            if (status == 409 && RefusalTemplate(d, "missing frames: have {0} of {1}", false, out a))
            {
                return I18n.TrF("missing frames: have {0} of {1}", a);
            }
            if (status == 400 && RefusalTemplate(d,
                    "GIF is {0} KB — the limit is {1} KB. Reduce the frame size or the number of colours and re-export.",
                    false, out a))
            {
                return I18n.TrF("GIF is {0} KB — the limit is {1} KB. Reduce the frame size or the number of colours and re-export.", a);
            }
            if (status == 400 && RefusalTemplate(d, "GIF frames are {0}x{1} — the limit is 2048x2048", false, out a))
            {
                return I18n.TrF("GIF frames are {0}x{1} — the limit is 2048x2048", a);
            }
            // This and the "more than" template below can't both match one message, because a
            // numeric hole doesn't accept the words "more than".
            if (status == 400 && RefusalTemplate(d,
                    "GIF has {0} frames — the limit is {1}. Reduce the frame count in your editor; the server will not resample it for you (that would change the timing).",
                    false, out a))
            {
                return I18n.TrF("GIF has {0} frames — the limit is {1}. Reduce the frame count in your editor; the server will not resample it for you (that would change the timing).", a);
            }
            if (status == 400 && RefusalTemplate(d,
                    "GIF has more than {0} frames — the limit is {1}. Reduce the frame count in your editor; the server will not resample it for you (that would change the timing).",
                    false, out a))
            {
                return I18n.TrF("GIF has more than {0} frames — the limit is {1}. Reduce the frame count in your editor; the server will not resample it for you (that would change the timing).", a);
            }
            if (status == 400 && RefusalTemplate(d,
                    "GIF has {0} frame(s) — an animation needs at least 2. Upload a PNG instead for static art.",
                    false, out a))
            {
                return I18n.TrF("GIF has {0} frame(s) — an animation needs at least 2. Upload a PNG instead for static art.", a);
            }
            // This and the next template differ only in "at least" versus "at most". Each captures
            // six numbers, in the order they appear in the text.
            if (status == 400 && RefusalTemplate(d,
                    "GIF frame rate is {0} fps ({1} frames, ~{2} ms each) — supported range is {3}-{4} fps. Set the frame delay to at least {5} ms and re-export; the server will not change the speed for you.",
                    false, out a))
            {
                return I18n.TrF("GIF frame rate is {0} fps ({1} frames, ~{2} ms each) — supported range is {3}-{4} fps. Set the frame delay to at least {5} ms and re-export; the server will not change the speed for you.", a);
            }
            if (status == 400 && RefusalTemplate(d,
                    "GIF frame rate is {0} fps ({1} frames, ~{2} ms each) — supported range is {3}-{4} fps. Set the frame delay to at most {5} ms and re-export; the server will not change the speed for you.",
                    false, out a))
            {
                return I18n.TrF("GIF frame rate is {0} fps ({1} frames, ~{2} ms each) — supported range is {3}-{4} fps. Set the frame delay to at most {5} ms and re-export; the server will not change the speed for you.", a);
            }
            if (status == 400 && RefusalTemplate(d,
                    "converted frame {0} is {1} KB — the per-image limit is {2} KB. Simplify the art or reduce its colour count.",
                    false, out a))
            {
                return I18n.TrF("converted frame {0} is {1} KB — the per-image limit is {2} KB. Simplify the art or reduce its colour count.", a);
            }
            if (status == 400 && RefusalTemplate(d,
                    "GIF decoded inconsistently ({0} of {1} frames) — re-export it and try again.",
                    false, out a))
            {
                return I18n.TrF("GIF decoded inconsistently ({0} of {1} frames) — re-export it and try again.", a);
            }
            if (status == 400 && RefusalTemplate(d, "must be exactly 512x512 (got {0}x{1})", false, out a))
            {
                return I18n.TrF("must be exactly 512x512 (got {0}x{1})", a);
            }
            if (status == 400 && RefusalTemplate(d, "PNG has {0} stray byte(s) after IEND", false, out a))
            {
                return I18n.TrF("PNG has {0} stray byte(s) after IEND", a);
            }
            // Text holes capture any run of non-newline characters. The captured reason is itself
            // passed through this method with the same status, and kept as captured when unknown.
            // "bad frame PNG: not a PNG file" thus embeds the Tr result for "not a PNG file". Each
            // nested call sees a strictly shorter string, so the recursion ends.
            if (status == 400 && RefusalTemplate(d, "bad frame PNG: {0}", true, out a))
            {
                return I18n.TrF("bad frame PNG: {0}", TrRefusalDetail(status, a[0]) ?? a[0]);
            }
            if (status == 400 && RefusalTemplate(d, "Published cosmetic source must be a transparent 512x512 PNG ({0})", true, out a))
            {
                return I18n.TrF("Published cosmetic source must be a transparent 512x512 PNG ({0})", TrRefusalDetail(status, a[0]) ?? a[0]);
            }
            // Here the text capture is handed on unchanged, with no nested lookup.
            if (status == 400 && RefusalTemplate(d, "malformed PNG (bad CRC on {0} chunk)", true, out a))
            {
                return I18n.TrF("malformed PNG (bad CRC on {0} chunk)", a);
            }
            if (status == 400 && RefusalTemplate(d, "unreadable PNG: {0}", true, out a))
            {
                return I18n.TrF("unreadable PNG: {0}", a);
            }
            if (status == 400 && RefusalTemplate(d, "could not process GIF: {0}", true, out a))
            {
                return I18n.TrF("could not process GIF: {0}", a);
            }
            // These two messages carry only the upper bound; the lower bound 2 is literal template
            // text.
            if (status == 400 && RefusalTemplate(d, "frame_count must be 2-{0}", false, out a))
            {
                return I18n.TrF("frame_count must be 2-{0}", a);
            }
            if (status == 400 && RefusalTemplate(d, "frame_no must be 2-{0}", false, out a))
            {
                return I18n.TrF("frame_no must be 2-{0}", a);
            }
            return null;
        }

        /// <summary>
        /// Builds an anchored regex from template. Each {digit} becomes a capture group, and every
        /// other character goes through Regex.Escape, so dots, brackets and parentheses match
        /// literally. Captures are returned in order of appearance, not by the digit inside the
        /// braces.
        /// </summary>
        private static bool RefusalTemplate(string d, string template, bool textHoles, out string[] args)
        {
            args = null;
            var pattern = new StringBuilder(@"\A");
            int holes = 0;
            for (int i = 0; i < template.Length; i++)
            {
                char c = template[i];
                // Only single-digit placeholders count; the bounds check keeps i + 2 inside the
                // template. A form like {10} would be matched as literal text.
                if (c == '{' && i + 2 < template.Length && template[i + 2] == '}'
                    && template[i + 1] >= '0' && template[i + 1] <= '9')
                {
                    // A numeric hole takes an optional minus and an optional decimal part, such as
                    // -3 or 2.25, but no exponent or thousands separators. A text hole is lazy,
                    // but the \z anchor still forces the whole detail to be consumed.
                    pattern.Append(textHoles ? "([^\\r\\n]+?)" : @"(-?[0-9]+(?:\.[0-9]+)?)");
                    holes++;
                    // Moves i onto the closing brace; the loop's own increment then steps past it.
                    i += 2;
                }
                else
                {
                    pattern.Append(Regex.Escape(c.ToString()));
                }
            }
            pattern.Append(@"\z");
            // A fresh pattern is built and matched on every call, independent of the current
            // culture.
            Match m = Regex.Match(d, pattern.ToString(), RegexOptions.CultureInvariant);
            // A failed match, or one not spanning the whole detail, leaves args null.
            if (!m.Success || m.Index != 0 || m.Length != d.Length)
            {
                return false;
            }
            // Group 0 is the whole match, so the captures start at group 1.
            args = new string[holes];
            for (int i = 0; i < holes; i++)
            {
                args[i] = m.Groups[i + 1].Value;
            }
            return true;
        }

        // === Series-detail labels ===
        internal static string SeriesRightLabel(string mode, string label)
        {
            // In ffa mode, a label like "8-player FFA" passes the integer 8 to I18n.TrF. Any other
            // mode, a null label, or a count ParseCount rejects returns the label unchanged.
            int n;
            if (mode == "ffa" && label != null && label.EndsWith("-player FFA", StringComparison.Ordinal)
                && ParseCount(label.Substring(0, label.Length - "-player FFA".Length), out n))
            {
                return I18n.TrF("{0}-player FFA", n);
            }
            return label;
        }

        /// <summary>
        /// Same scheme for "#1 of N": "#1 of 12" passes 12. Other scores, including "#2 of 12",
        /// come back as given.
        /// </summary>
        internal static string SeriesScore(string mode, string score)
        {
            int n;
            if (mode == "ffa" && score != null && score.StartsWith("#1 of ", StringComparison.Ordinal)
                && ParseCount(score.Substring("#1 of ".Length), out n))
            {
                return I18n.TrF("#1 of {0}", n);
            }
            return score;
        }

        // === Bet labels ===

        internal static string BetArm(string betOnSteamId, string seriesScore)
        {
            // A null or empty betOnSteamId makes the bet "team", whatever the score says.
            if (string.IsNullOrEmpty(betOnSteamId))
            {
                return "team";
            }
            int n;
            // With a target set, a score of "game N" marks the bet "ffa". Any other score,
            // including null, gives "ranked"; e.g. ("x", "game 3") yields "ffa".
            if (seriesScore != null && seriesScore.StartsWith("game ", StringComparison.Ordinal)
                && ParseCount(seriesScore.Substring(5), out n))
            {
                return "ffa";
            }
            return "ranked";
        }

        /// <summary>
        /// Only team-arm names of the form "Team N" go through I18n.TrF, e.g. "Team 2" passes 2.
        /// Every other name is returned unchanged.
        /// </summary>
        internal static string BetOnName(string arm, string name)
        {
            int n;
            if (arm == "team" && name != null && name.StartsWith("Team ", StringComparison.Ordinal)
                && ParseCount(name.Substring(5), out n))
            {
                return I18n.TrF("Team {0}", n);
            }
            return name;
        }

        internal static string BetVsName(string arm, string name)
        {
            // Reuses SeriesRightLabel. Ffa bets get the "N-player FFA" handling, while a null mode
            // leaves team and ranked names untouched.
            return SeriesRightLabel(arm == "ffa" ? "ffa" : null, name);
        }

        /// <summary>
        /// Uses the same "game N" test as BetArm, so a score that made the arm ffa is re-expressed:
        /// "game 3" passes 3.
        /// </summary>
        internal static string BetScore(string arm, string score)
        {
            int n;
            if (arm == "ffa" && score != null && score.StartsWith("game ", StringComparison.Ordinal)
                && ParseCount(score.Substring(5), out n))
            {
                return I18n.TrF("game {0}", n);
            }
            return score;
        }

        /// <summary>
        /// Accepts one to six ASCII digits, so the value is at most 999999 and can't overflow int.
        /// Signs, spaces and other characters fail the loop. Leading zeros are allowed: "007"
        /// yields 7.
        /// </summary>
        private static bool ParseCount(string s, out int n)
        {
            n = 0;
            if (string.IsNullOrEmpty(s) || s.Length > 6)
            {
                return false;
            }
            foreach (char c in s)
            {
                if (c < '0' || c > '9')
                {
                    return false;
                }
            }
            return int.TryParse(s, NumberStyles.None, CultureInfo.InvariantCulture, out n);
        }

        // === JSON reader ===

        internal static bool JsonValid(string s)
        {
            if (s == null)
            {
                return false;
            }
            // Checks the grammar without building values: exactly one JSON value, with only space,
            // tab, CR or LF around it. Each J helper takes i at its token's first character and,
            // on success, leaves it just past the token. On failure i may have moved, and the
            // result is false.
            int i = Ws(s, 0);
            if (!JValue(s, ref i, 0))
            {
                return false;
            }
            // Anything after the value other than whitespace, e.g. "{} x" or a second value, makes
            // the whole text invalid. Empty or all-whitespace input fails because no value is
            // found.
            return Ws(s, i) == s.Length;
        }

        /// <summary>
        /// Dispatches on the first character. depth counts open containers and rises only on
        /// entering an object or array, so scalars add nothing to it.
        /// </summary>
        private static bool JValue(string s, ref int i, int depth)
        {
            if (i >= s.Length)
            {
                return false;
            }
            char c = s[i];
            if (c == '{') return JObject(s, ref i, depth + 1);
            if (c == '[') return JArray(s, ref i, depth + 1);
            if (c == '"') return JString(s, ref i);
            if (c == '-' || (c >= '0' && c <= '9')) return JNumber(s, ref i);
            // Any other character must begin one of the three literals, compared ordinally, so
            // "True" or "nul" fail.
            return JLiteral(s, ref i, "true") || JLiteral(s, ref i, "false") || JLiteral(s, ref i, "null");
        }

        private static bool JObject(string s, ref int i, int depth)
        {
            // The top-level container has depth 1. Nesting may reach 64 levels, and a 65th fails
            // instead of recursing further.
            if (depth > 64)
            {
                return false;
            }
            i = Ws(s, i + 1);
            if (i < s.Length && s[i] == '}')
            {
                i++;
                return true;
            }
            while (true)
            {
                // Keys must be strings. s[i] is checked first because JString assumes it starts on
                // a quote.
                if (i >= s.Length || s[i] != '"' || !JString(s, ref i))
                {
                    return false;
                }
                i = Ws(s, i);
                if (i >= s.Length || s[i] != ':')
                {
                    return false;
                }
                i = Ws(s, i + 1);
                if (!JValue(s, ref i, depth))
                {
                    return false;
                }
                i = Ws(s, i);
                // Without a comma the member list ends and a closing brace must follow. A comma
                // loops back to demand another key, so {"a":1,} fails.
                if (i >= s.Length || s[i] != ',')
                {
                    break;
                }
                i = Ws(s, i + 1);
            }
            if (i < s.Length && s[i] == '}')
            {
                i++;
                return true;
            }
            return false;
        }

        private static bool JArray(string s, ref int i, int depth)
        {
            if (depth > 64)
            {
                return false;
            }
            i = Ws(s, i + 1);
            if (i < s.Length && s[i] == ']')
            {
                i++;
                return true;
            }
            while (true)
            {
                // After a comma another value is required; with a trailing comma JValue meets ']',
                // which no branch accepts.
                if (!JValue(s, ref i, depth))
                {
                    return false;
                }
                i = Ws(s, i);
                if (i >= s.Length || s[i] != ',')
                {
                    break;
                }
                i = Ws(s, i + 1);
            }
            if (i < s.Length && s[i] == ']')
            {
                i++;
                return true;
            }
            return false;
        }

        private static bool JString(string s, ref int i)
        {
            for (int j = i + 1; j < s.Length; j++)
            {
                char c = s[j];
                if (c == '"')
                {
                    i = j + 1;
                    return true;
                }
                if (c < ' ')
                {
                    return false;
                }
                if (c == '\\')
                {
                    if (++j >= s.Length)
                    {
                        return false;
                    }
                    char e = s[j];
                    if (e == 'u')
                    {
                        // Requires the four hex digits plus at least one more character, since a
                        // closing quote must still follow.
                        if (j + 4 >= s.Length)
                        {
                            return false;
                        }
                        for (int k = 1; k <= 4; k++)
                        {
                            if (!IsHex(s[j + k]))
                            {
                                return false;
                            }
                        }
                        // Skips the hex digits; the loop's increment then moves past the last one.
                        j += 4;
                    }
                    else if ("\"\\/bfnrt".IndexOf(e) < 0)
                    {
                        return false;
                    }
                }
            }
            return false;
        }

        private static bool IsHex(char c)
        {
            return (c >= '0' && c <= '9') || (c >= 'a' && c <= 'f') || (c >= 'A' && c <= 'F');
        }

        /// <summary>
        /// Follows the JSON number grammar. After an optional minus comes 0 or a digit run starting
        /// 1 to 9, then an optional fraction and an optional exponent with an optional sign. The
        /// fraction and exponent each need at least one digit, so "1.", "-" and "1e" fail.
        /// </summary>
        private static bool JNumber(string s, ref int i)
        {
            int j = i;
            if (s[j] == '-')
            {
                j++;
            }
            if (j >= s.Length)
            {
                return false;
            }
            // A leading 0 ends the integer part, so "012" stops after the 0. The caller then finds
            // "12" where a delimiter or the end is required, and fails.
            if (s[j] == '0')
            {
                j++;
            }
            else if (s[j] >= '1' && s[j] <= '9')
            {
                while (j < s.Length && s[j] >= '0' && s[j] <= '9')
                {
                    j++;
                }
            }
            else
            {
                return false;
            }
            if (j < s.Length && s[j] == '.')
            {
                int start = ++j;
                while (j < s.Length && s[j] >= '0' && s[j] <= '9')
                {
                    j++;
                }
                if (j == start)
                {
                    return false;
                }
            }
            if (j < s.Length && (s[j] == 'e' || s[j] == 'E'))
            {
                j++;
                if (j < s.Length && (s[j] == '+' || s[j] == '-'))
                {
                    j++;
                }
                int start = j;
                while (j < s.Length && s[j] >= '0' && s[j] <= '9')
                {
                    j++;
                }
                if (j == start)
                {
                    return false;
                }
            }
            i = j;
            return true;
        }

        private static bool JLiteral(string s, ref int i, string lit)
        {
            // Matches lit exactly at i without reading past the string; i moves only on success.
            if (i + lit.Length > s.Length || string.CompareOrdinal(s, i, lit, 0, lit.Length) != 0)
            {
                return false;
            }
            i += lit.Length;
            return true;
        }

        /// <summary>
        /// Shallow scanner for one top-level object. Keys are decoded, and values are kept as raw
        /// JSON text, string values with their quotes, for later JsonString or Members calls. Read
        /// runs JsonValid first, and ValueEnd here only checks enough to find where each value
        /// ends.
        /// </summary>
        private static bool Members(string s, out Dictionary<string, string> members)
        {
            // The dictionary is created before any check, so it is never null. On false it may
            // still hold members read before the failure.
            members = new Dictionary<string, string>(StringComparer.Ordinal);
            if (s == null)
            {
                return false;
            }
            int i = Ws(s, 0);
            if (i >= s.Length || s[i] != '{')
            {
                return false;
            }
            i = Ws(s, i + 1);
            // An empty object yields true with no members, provided only whitespace follows it.
            if (i < s.Length && s[i] == '}')
            {
                return Ws(s, i + 1) == s.Length;
            }
            while (true)
            {
                // ke is the index of the key's closing quote, so the key token spans s[i] through
                // s[ke] inclusive.
                int ke = StringEnd(s, i);
                if (ke < 0)
                {
                    return false;
                }
                string key;
                if (!JsonString(s.Substring(i, ke - i + 1), out key))
                {
                    return false;
                }
                i = Ws(s, ke + 1);
                if (i >= s.Length || s[i] != ':')
                {
                    return false;
                }
                int vs = Ws(s, i + 1);
                int ve = ValueEnd(s, vs);
                // A repeated key fails the whole scan instead of letting one value win.
                if (ve < 0 || members.ContainsKey(key))
                {
                    return false;
                }
                // For {"detail":"Sold out"} the stored value is "Sold out" still wrapped in its
                // quotes, ready for JsonString.
                members[key] = s.Substring(vs, ve - vs);
                i = Ws(s, ve);
                if (i >= s.Length || s[i] != ',')
                {
                    break;
                }
                i = Ws(s, i + 1);
            }
            // The loop exits when no comma follows a value, so only a closing brace followed by
            // whitespace may remain.
            return i < s.Length && s[i] == '}' && Ws(s, i + 1) == s.Length;
        }

        /// <summary>
        /// Returns the first index at or after i that isn't one of JSON's four whitespace
        /// characters, or s.Length. Other Unicode spaces are not skipped.
        /// </summary>
        private static int Ws(string s, int i)
        {
            while (i < s.Length && (s[i] == ' ' || s[i] == '\t' || s[i] == '\r' || s[i] == '\n'))
            {
                i++;
            }
            return i;
        }

        /// <summary>
        /// Returns the closing quote's index for the string opening at i. Returns -1 when there's
        /// no opening quote, no closing one, or a raw control character. A backslash skips the next
        /// character, so \" doesn't end the string; escape contents are checked elsewhere.
        /// </summary>
        private static int StringEnd(string s, int i)
        {
            if (i >= s.Length || s[i] != '"')
            {
                return -1;
            }
            for (int j = i + 1; j < s.Length; j++)
            {
                if (s[j] == '\\')
                {
                    j++;
                }
                else if (s[j] == '"')
                {
                    return j;
                }
                else if (s[j] < ' ')
                {
                    return -1;
                }
            }
            return -1;
        }

        /// <summary>
        /// Returns the index just past the value starting at i, or -1 if no value can be delimited
        /// there.
        /// </summary>
        private static int ValueEnd(string s, int i)
        {
            if (i >= s.Length)
            {
                return -1;
            }
            char c = s[i];
            if (c == '"')
            {
                int e = StringEnd(s, i);
                return e < 0 ? -1 : e + 1;
            }
            if (c == '{' || c == '[')
            {
                // Tracks the expected closer for each open bracket, skipping strings whole so
                // brackets inside them don't count. For [{"a":"]"}] the stack holds ']' then '}'
                // and empties at the final ']'.
                var stack = new Stack<char>();
                for (int j = i; j < s.Length; j++)
                {
                    char d = s[j];
                    if (d == '"')
                    {
                        int e = StringEnd(s, j);
                        if (e < 0)
                        {
                            return -1;
                        }
                        j = e;
                    }
                    else if (d == '{' || d == '[')
                    {
                        // Caps nesting at 64 open brackets; a 65th makes the value unreadable.
                        if (stack.Count >= 64)
                        {
                            return -1;
                        }
                        stack.Push(d == '{' ? '}' : ']');
                    }
                    else if (d == '}' || d == ']')
                    {
                        if (stack.Count == 0 || stack.Pop() != d)
                        {
                            return -1;
                        }
                        if (stack.Count == 0)
                        {
                            return j + 1;
                        }
                    }
                }
                return -1;
            }
            // A scalar ends at the first delimiter or whitespace. It must then be true, false or
            // null, or start with a minus or digit and parse as a double in the invariant culture.
            int scalarEnd = i;
            while (scalarEnd < s.Length && s[scalarEnd] != ',' && s[scalarEnd] != '}' && s[scalarEnd] != ']'
                && s[scalarEnd] != ' ' && s[scalarEnd] != '\t' && s[scalarEnd] != '\r' && s[scalarEnd] != '\n')
            {
                scalarEnd++;
            }
            string lit = s.Substring(i, scalarEnd - i);
            if (lit == "true" || lit == "false" || lit == "null")
            {
                return scalarEnd;
            }
            double number;
            if (lit.Length > 0 && (lit[0] == '-' || (lit[0] >= '0' && lit[0] <= '9'))
                && double.TryParse(lit, NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint
                    | NumberStyles.AllowExponent, CultureInfo.InvariantCulture, out number))
            {
                return scalarEnd;
            }
            return -1;
        }

        private static bool JsonString(string raw, out string val)
        {
            val = null;
            if (string.IsNullOrEmpty(raw) || raw.Length < 2 || raw[0] != '"' || StringEnd(raw, 0) != raw.Length - 1)
            {
                return false;
            }
            var b = new StringBuilder(raw.Length);
            for (int i = 1; i < raw.Length - 1; i++)
            {
                char c = raw[i];
                if (c != '\\')
                {
                    b.Append(c);
                    continue;
                }
                // A backslash needs at least one character after it before the closing quote.
                if (i + 1 >= raw.Length - 1)
                {
                    return false;
                }
                char e = raw[++i];
                switch (e)
                {
                    case 'n': b.Append('\n'); break;
                    case 'r': b.Append('\r'); break;
                    case 't': b.Append('\t'); break;
                    case 'b': b.Append('\b'); break;
                    case 'f': b.Append('\f'); break;
                    case '"': b.Append('"'); break;
                    case '\\': b.Append('\\'); break;
                    case '/': b.Append('/'); break;
                    case 'u':
                        int code;
                        if (i + 4 >= raw.Length - 1
                            || !int.TryParse(raw.Substring(i + 1, 4), NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out code))
                        {
                            return false;
                        }
                        b.Append((char)code);
                        i += 4;
                        break;
                    default: return false;
                }
            }
            val = b.ToString();
            return true;
        }
    }
}
