using System.Collections.Generic;
using System.Text;
using UnityEngine;

// -------------------------------------------------------------------------
//  TutorLocalAnswer
//
//  Answers a question from the two things that are already in the machine:
//  the FeatureRegistry (what the app can DO) and the TutorCorpus (what the
//  manual says).
//
//  The registry is searched first and its entries come out as [[bracketed]]
//  names. After that, TutorCorpus supplies manual entries, quoted in full.
//
//  Fails to one honest sentence, not to a wrong answer: a corpus that never
//  loaded or a question with no words produce a short message instead.
// -------------------------------------------------------------------------
public class TutorLocalAnswer : MonoBehaviour
{
    public FeatureRegistry registry;

    public TutorCorpus corpus;

    // Upper bound on features listed for one question. The cap is what keeps
    // a broad word from burying the one relevant entry.
    public int maxFeatures = 3;

    // Upper bound on manual quotes under the feature part.
    public int maxChunks = 3;

    // Note left by the last Answer() call: how many features and quotes went
    // out, or why nothing did.
    public string lastNote = "";

    // Display names of the features the last Answer() call listed, in order.
    public List<string> lastFeatureNames = new List<string>();

    // Answers `question` entirely offline. Features come first, with each
    // FeatureEntry's displayName wrapped in [[...]]; manual entries follow,
    // quoting up to maxChunks corpus entries in full. An empty or
    // whitespace-only `question` returns one short nudge, not a crash.
    public string Answer(string question)
    {
        lastFeatureNames.Clear();
        // A whitespace-only question is treated the same as an empty one.
        if (string.IsNullOrEmpty(question) || question.Trim().Length == 0)
        {
            lastNote = "Empty question.";
            return "Ask a question about JalnoNor - what you are trying to do, or the name of a control you cannot find.";
        }

        // Features go first: the corpus alone cannot answer "does it have X"
        // when the manual never mentions X.
        List<FeatureEntry> features = SearchFeatures(question);

        // Search loads the corpus on first use, so corpus.chunks is filled by the time it is
        // checked below.
        List<TutorChunk> chunks = corpus != null ? corpus.Search(question, maxChunks) : new List<TutorChunk>();

        if (features.Count == 0 && chunks.Count == 0)
        {
            // Tells a corpus that loaded nothing apart from a question that matched nothing. A
            // missing corpus component gets the no-match message.
            if (corpus != null && corpus.chunks.Count == 0)
            {
                lastNote = "No corpus: " + (corpus != null ? corpus.loadNote : "no component");
                return "The Tutor could not find anything to read, so it cannot answer offline. Searching the app itself still works: press Ctrl+K and type a few words.";
            }
            lastNote = "No match for: " + question;
            return "Nothing in the manual matched that. Try the name of the control, or a word for what you want to happen - \"seam\", \"mask\", \"export a normal map\". The forum at studio-forum.example has the questions the manual has not caught up with yet.";
        }

        StringBuilder sb = new StringBuilder();
        if (features.Count > 0)
        {
            sb.Append("JalnoNor has these, and they may be what you are after:\n");
            for (int i = 0; i < features.Count; i++)
            {
                FeatureEntry f = features[i];
                lastFeatureNames.Add(f.displayName);
                sb.Append("  [[").Append(f.displayName).Append("]]");
                if (!string.IsNullOrEmpty(f.description))
                {
                    sb.Append(" - ").Append(f.description);
                }
                sb.Append('\n');
                if (!string.IsNullOrEmpty(f.locationPath))
                {
                    sb.Append("     Where: ").Append(f.locationPath).Append('\n');
                }
            }
            // A blank line separates the feature list from the manual quotes only when both are
            // present.
            if (chunks.Count > 0)
            {
                sb.Append('\n');
            }
        }
        if (chunks.Count > 0)
        {
            sb.Append("From the manual:\n");
            for (int i = 0; i < chunks.Count; i++)
            {
                TutorChunk c = chunks[i];
                if (!string.IsNullOrEmpty(c.title))
                {
                    sb.Append("  ").Append(c.title).Append('\n');
                }
                sb.Append("  ").Append(c.text).Append('\n');
                // Blank lines go between quotes, not after the last one.
                if (i < chunks.Count - 1)
                {
                    sb.Append('\n');
                }
            }
        }

        lastNote = features.Count + " features, " + chunks.Count + " manual entries.";
        // TrimEnd drops the trailing newline the last line appended.
        return sb.ToString().TrimEnd();
    }

    // Searches the app's live features: TutorCorpus.QueryWords strips the
    // stop words off the question and keeps what is left in the order it
    // was asked, so a question that names more than one thing ("how do I
    // export a normal map") can get an answer for each.
    public List<FeatureEntry> SearchFeatures(string question)
    {
        List<FeatureEntry> found = new List<FeatureEntry>();
        if (registry == null)
        {
            return found;
        }

        // The whole question first, as one multi-word query.
        List<string> words = corpus != null ? corpus.QueryWords(question) : new List<string>();
        // Without a corpus there are no query words, so the registry is never searched.
        if (words.Count == 0)
        {
            return found;
        }
        // The stop-word-free words are rejoined with spaces, so the registry sees "export normal
        // map" rather than the raw question.
        List<FeatureEntry> whole = registry.Search(string.Join(" ", words.ToArray()), maxFeatures);
        for (int i = 0; i < whole.Count; i++)
        {
            if (!found.Contains(whole[i]))
            {
                found.Add(whole[i]);
            }
        }

        // Then the individual words, so a question that names several things
        // gets an answer for each of them.
        for (int w = 0; w < words.Count && found.Count < maxFeatures; w++)
        {
            List<FeatureEntry> hits = registry.Search(words[w], maxFeatures);
            for (int h = 0; h < hits.Count && found.Count < maxFeatures; h++)
            {
                // A feature that matches several words is listed only once.
                if (!found.Contains(hits[h]))
                {
                    found.Add(hits[h]);
                }
            }
        }
        return found;
    }
}
