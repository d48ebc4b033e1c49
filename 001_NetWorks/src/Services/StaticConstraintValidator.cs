/*
 * Builds a character trie from lowercased command titles and tags, then answers whether typed text
 * is a prefix of any of them and which characters may follow. Build must run before the queries,
 * and calling it again adds words without clearing earlier ones.
 */
namespace NetWorks.Services
{
    using System.Collections.Generic;
    using NetWorks.Models;

    public class StaticConstraintValidator
    {
        private sealed class TrieNode
        {
            public Dictionary<char, TrieNode> Children { get; } = new Dictionary<char, TrieNode>();
            public bool IsEndOfCommand { get; set; }
        }

        private readonly TrieNode _root = new TrieNode();

        public void Build(IEnumerable<CommandItem> commands)
        {
            foreach (var cmd in commands)
            {
                // Titles and tags share one trie, so text matching the start of a tag is as valid
                // as text matching a title.
                Insert(cmd.Title.ToLowerInvariant());
                foreach (var tag in cmd.Tags)
                {
                    Insert(tag.ToLowerInvariant());
                }
            }
        }

        private void Insert(string word)
        {
            var current = _root;
            foreach (var c in word)
            {
                if (!current.Children.ContainsKey(c))
                {
                    current.Children[c] = new TrieNode();
                }
                current = current.Children[c];
            }
            current.IsEndOfCommand = true;
        }

        public bool IsValidPrefix(string input)
        {
            // Empty input is a prefix of every word, so it is valid even before Build has run.
            if (string.IsNullOrEmpty(input)) return true;

            var current = _root;
            var loweredInput = input.ToLowerInvariant();
            foreach (var c in loweredInput)
            {
                if (!current.Children.TryGetValue(c, out var next))
                {
                    return false;
                }
                current = next;
            }
            // IsEndOfCommand is never consulted, so a complete word and a mere prefix both return
            // true.
            return true;
        }

        public IEnumerable<char> GetValidNextChars(string input)
        {
            var current = _root;
            var loweredInput = input.ToLowerInvariant();
            foreach (var c in loweredInput)
            {
                if (!current.Children.TryGetValue(c, out var next))
                {
                    return System.Linq.Enumerable.Empty<char>();
                }
                current = next;
            }
            // Example: with the words ping and pingsweep, input ping yields s, and input pinx
            // yields nothing.
            return current.Children.Keys;
        }
    }
}
