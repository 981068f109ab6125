using System;
using System.Collections.Generic;
using UnityEngine;

// -------------------------------------------------------------------------
//  TutorCorpus
//
//  The Tutor's knowledge when there is no internet: a corpus of manual
//  entries read from StreamingAssets/tutor_corpus.json.
//
//  Loaded once, the first time it is needed. Nothing is fetched and nothing
//  is written.
//
//  WHAT THE CORPUS IS NOT: it is not a search index. Relevance is plain
//  word overlap between the question's words and each entry's title,
//  keywords, section and text - no learned weights, no embeddings.
// -------------------------------------------------------------------------
public class TutorCorpus : MonoBehaviour
{
    // The parsed entries, kept in file order.
    public List<TutorChunk> chunks = new List<TutorChunk>();

    // The "version" field from the corpus root, or "" when absent.
    public string corpusVersion = "";

    // True once EnsureLoaded has run, in any outcome.
    public bool loaded = false;

    // Human-readable outcome of the last load: why it failed, or how many
    // entries a successful load produced.
    public string loadNote = "Not loaded yet.";

    // Lazily loads StreamingAssets/tutor_corpus.json the first time it is
    // called; every later call just reports whether entries are present.
    // Every failure is swallowed into loadNote so the Tutor stays available
    // even when the corpus itself is missing or broken.
    public bool EnsureLoaded()
    {
        // loaded is set before any reading, so a failed load is never retried; later calls only
        // report whether entries are present.
        if (loaded)
        {
            return chunks.Count > 0;
        }
        // Set before the early returns below so every outcome, including a missing file, counts as
        // "has run".
        loaded = true;
        string path = TutorPaths.CorpusFilePath();
        string text;
        try
        {
            // A missing file gets its own message naming the file, rather than an exception
            // message from the read below.
            if (!System.IO.File.Exists(path))
            {
                loadNote = "JalnoNor could not find its manual file, so the Tutor has nothing to read. Details: " + TutorPaths.CorpusFileName;
                return false;
            }
            text = System.IO.File.ReadAllText(path);
        }
        catch (Exception e)
        {
            loadNote = "JalnoNor could not read its manual file. Details: " + e.Message;
            return false;
        }
        // From here Parse owns the outcome: it sets chunks and loadNote on success and on failure.
        return Parse(text);
    }

    // Parses the corpus text into `chunks`. Returns true when at least one
    // chunk survived; on any failure leaves `chunks` empty and loadNote set
    // to a human-readable reason. Resets chunks and corpusVersion at entry
    // so repeated calls start from a clean slate.
    //
    // A corpus entry whose "text" field is empty is dropped rather than
    // stored - it could only ever show up as a blank entry in an answer.
    public bool Parse(string text)
    {
        // Cleared before parsing so a failed parse never leaves entries from an earlier call
        // behind.
        chunks.Clear();
        corpusVersion = "";
        JsonValue doc = JsonValue.Parse(text);
        // JsonValue.Parse signals failure with null; the reason is read afterwards from
        // JsonValue.LastError.
        if (doc == null)
        {
            loadNote = "JalnoNor could not read its manual file. Details: " + JsonValue.LastError;
            return false;
        }

        // Accept either a bare top-level array or an object carrying the
        // array as "chunks" next to bookkeeping fields like "version".
        JsonValue arr = null;
        if (doc.IsArray)
        {
            arr = doc;
        }
        else
        {
            // An object root must carry its entries under "chunks"; anything else is rejected just
            // below.
            arr = doc.Member("chunks");
        }
        if (arr == null || !arr.IsArray)
        {
            loadNote = "JalnoNor's manual file is not in the shape the Tutor expects.";
            return false;
        }

        // A bare array root has no version field, so corpusVersion stays "".
        if (doc.IsObject)
        {
            corpusVersion = doc.Str("version", "");
        }

        for (int i = 0; i < arr.Count; i++)
        {
            JsonValue item = arr.At(i);
            // Items that are not objects are skipped silently and do not count toward the empty
            // check below.
            if (item == null || !item.IsObject)
            {
                continue;
            }
            // Every field missing from the entry reads as "", never null.
            TutorChunk c = new TutorChunk();
            c.id = item.Str("id", "");
            c.title = item.Str("title", "");
            c.section = item.Str("section", "");
            c.source = item.Str("source", "");
            c.text = item.Str("text", "");
            c.keywords = item.Str("keywords", "");
            c.reveal = item.Str("reveal", "");
            // An empty chunk is dead weight in the answer.
            if (string.IsNullOrEmpty(c.text))
            {
                continue;
            }
            chunks.Add(c);
        }

        // Also reached when the array had items but none was an object with non-empty text.
        if (chunks.Count == 0)
        {
            loadNote = "JalnoNor's manual file is empty.";
            return false;
        }

        // For example "Manual loaded: 42 entries, version 3."; the version part is left out when
        // the corpus has none.
        loadNote = "Manual loaded: " + chunks.Count + " entries" + (string.IsNullOrEmpty(corpusVersion) ? "" : ", version " + corpusVersion) + ".";
        return true;
    }

    // Pulls the distinctive words out of a plain-English question: lower
    // cases it, breaks on any character that is not a letter or a digit,
    // drops stop words and anything shorter than 2 characters, and
    // de-duplicates. So "Where is the rotate tool?" becomes
    // ["rotate", "tool"]. If every word turns out to be a stop word, the
    // words of 2+ characters are returned as they are (stop words kept),
    // so a question that is entirely "how does it" still returns
    // ["how", "does", "it"] rather than nothing.
    public List<string> QueryWords(string query)
    {
        List<string> words = new List<string>();
        List<string> fallback = new List<string>();
        if (string.IsNullOrEmpty(query))
        {
            return words;
        }
        System.Text.StringBuilder current = new System.Text.StringBuilder();
        string lower = query.ToLowerInvariant();
        // Runs one step past the end and treats that step as a space, so the last word is flushed
        // like the others.
        for (int i = 0; i <= lower.Length; i++)
        {
            char c = i < lower.Length ? lower[i] : ' ';
            // Only ASCII letters and digits count, so accented letters and apostrophes split
            // words: "don't" gives "don" and "t", and "t" is then dropped.
            bool wordChar = (c >= 'a' && c <= 'z') || (c >= '0' && c <= '9');
            if (wordChar)
            {
                current.Append(c);
                continue;
            }
            if (current.Length > 0)
            {
                string w = current.ToString();
                current.Length = 0;
                // Words under 2 characters go into neither list.
                if (w.Length < 2)
                {
                    continue;
                }
                // Keep the unfiltered word as a fallback - used below if
                // every word in the question turns out to be a stop word,
                // so Search() still has something to match against.
                fallback.Add(w);
                // The fallback list is not de-duplicated, only the filtered list is.
                if (!TutorCorpus.IsStopWord(w) && !words.Contains(w))
                {
                    words.Add(w);
                }
            }
        }
        if (words.Count == 0)
        {
            return fallback;
        }
        return words;
    }

    // The common words that carry no meaning in a question to the Tutor and
    // are dropped from the query words, so "which" does not match
    // everything.
    public static bool IsStopWord(string w)
    {
        // Matches exact lowercase words only; QueryWords lowercases before calling. The app's own
        // name is listed because nearly every entry would match it.
        switch (w)
        {
            case "how":
            case "do":
            case "does":
            case "did":
            case "can":
            case "could":
            case "should":
            case "would":
            case "will":
            case "what":
            case "why":
            case "where":
            case "when":
            case "which":
            case "who":
            case "is":
            case "are":
            case "was":
            case "were":
            case "be":
            case "been":
            case "am":
            case "the":
            case "an":
            case "and":
            case "or":
            case "but":
            case "if":
            case "then":
            case "for":
            case "with":
            case "from":
            case "into":
            case "onto":
            case "out":
            case "of":
            case "to":
            case "in":
            case "on":
            case "at":
            case "by":
            case "as":
            case "it":
            case "its":
            case "this":
            case "that":
            case "these":
            case "those":
            case "my":
            case "me":
            case "you":
            case "your":
            case "yours":
            case "we":
            case "our":
            case "they":
            case "them":
            case "their":
            case "there":
            case "here":
            case "get":
            case "got":
            case "make":
            case "want":
            case "need":
            case "use":
            case "using":
            case "please":
            case "any":
            case "some":
            case "all":
            case "not":
            case "no":
            case "yes":
            case "just":
            case "very":
            case "really":
            case "about":
            case "again":
            case "still":
            case "also":
            case "than":
            case "so":
            case "up":
            case "down":
            case "have":
            case "has":
            case "had":
            case "jalnonor":
                return true;
            default:
                return false;
        }
    }

    // Returns up to maxResults chunks, scored by ScoreChunk and sorted best
    // first. Matching is on substrings, not whole words, so "rotat" also
    // finds "rotate". Chunks scoring zero are dropped; ties keep corpus
    // order.
    public List<TutorChunk> Search(string question, int maxResults)
    {
        List<TutorChunk> found = new List<TutorChunk>();
        if (!EnsureLoaded())
        {
            return found;
        }
        List<string> words = QueryWords(question);
        if (words.Count == 0)
        {
            return found;
        }
        List<int> scores = new List<int>();
        for (int i = 0; i < chunks.Count; i++)
        {
            int s = ScoreChunk(chunks[i], words);
            if (s <= 0)
            {
                continue;
            }
            // Walks back only past strictly lower scores, so an equal score lands after earlier
            // chunks. Scores [9,5] plus a new 5 give [9,5,5] with the new chunk last.
            int insertAt = found.Count;
            while (insertAt > 0 && scores[insertAt - 1] < s)
            {
                insertAt--;
            }
            found.Insert(insertAt, chunks[i]);
            scores.Insert(insertAt, s);
        }
        // A maxResults of zero or less means no cap.
        if (maxResults > 0 && found.Count > maxResults)
        {
            found.RemoveRange(maxResults, found.Count - maxResults);
        }
        return found;
    }

    // Scores one chunk against the query words:
    //   +5 title starts with the word,
    //   +4 title contains it,
    //   +3 keywords contain it,
    //   +2 section name contains it,
    //   +1 entry text contains it.
    // Only the single highest-ranked field that matched is counted per word
    // (so "Seam Grid" scores +5 for the word "seam", not +5+3+2+1).
    // On top of that, +3 when every query word matches somewhere in the
    // chunk. A chunk matching no word scores 0.
    public int ScoreChunk(TutorChunk c, List<string> words)
    {
        if (c == null)
        {
            return 0;
        }
        string title = c.title != null ? c.title.ToLowerInvariant() : "";
        string keywords = c.keywords != null ? c.keywords.ToLowerInvariant() : "";
        string section = c.section != null ? c.section.ToLowerInvariant() : "";
        string text = c.text != null ? c.text.ToLowerInvariant() : "";
        int score = 0;
        int matched = 0;
        for (int i = 0; i < words.Count; i++)
        {
            string w = words[i];
            int wordScore = 0;
            // Each word takes only the first field that matches in this order. Words
            // ["rotate","tool"] against title "Rotate Tool" score 5 + 4, plus the 3 bonus below,
            // for 12.
            if (title.StartsWith(w, StringComparison.Ordinal))
            {
                wordScore = 5;
            }
            else if (title.Contains(w))
            {
                wordScore = 4;
            }
            else if (keywords.Contains(w))
            {
                wordScore = 3;
            }
            else if (section.Contains(w))
            {
                wordScore = 2;
            }
            else if (text.Contains(w))
            {
                wordScore = 1;
            }
            if (wordScore > 0)
            {
                matched++;
            }
            score += wordScore;
        }
        if (matched == 0)
        {
            return 0;
        }
        // The bonus rewards chunks that cover the whole question over chunks that match one word
        // strongly.
        if (matched == words.Count)
        {
            score += 3;
        }
        return score;
    }

    // Returns the chunk with this corpus id, or null when not found.
    public TutorChunk ById(string id)
    {
        if (string.IsNullOrEmpty(id))
        {
            return null;
        }
        for (int i = 0; i < chunks.Count; i++)
        {
            // Exact, case-sensitive comparison; with duplicate ids the first in file order wins.
            if (chunks[i].id == id)
            {
                return chunks[i];
            }
        }
        return null;
    }
}
