/*
 * Gives the voice configuration view its row and starter-pack records, plus static normalizers
 * that turn a phrase into its VoicePhraseMatcher tokens joined by single spaces. MergeState uses
 * that form to track which phrases and aliases are already present. A merge can then skip any
 * command whose phrase or any alias is already known.
 */
using HangarControl.Helpers;
using HangarControl.Services;
using HangarControl.Services.Voice;
using Microsoft.Win32;
using Ookii.Dialogs.Wpf;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.WebSockets;
using System.Text.Json;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;

namespace HangarControl.Views.ControlBindings
{
    public sealed partial class VoiceConfigView : UserControl
    {
        private sealed record Row(VoiceCommandStore.VoiceCommand Command, bool Own, bool InheritedHere);

        private sealed record StarterPackInfo(string Id, string Name, string ShortName, string Category, string Description);

        /// <summary>
        /// Each normalizer here joins the same tokens with single spaces, so two strings compare
        /// equal exactly when Tokenize gives the same token sequence for both.
        /// </summary>
        internal static string Norm(string x) { return string.Join(" ", VoicePhraseMatcher.Tokenize(x)); }
        internal static string NormalizeForMatch(string s)
        {
            return string.Join(" ", VoicePhraseMatcher.Tokenize(s));
        }
        internal static string NormalizeForMerge(string s)
        {
            return string.Join(" ", VoicePhraseMatcher.Tokenize(s));
        }
        internal static string NormalizeForLookup(string s)
        {
            return string.Join(" ", VoicePhraseMatcher.Tokenize(s));
        }
        internal static string NormalizeForCompare(string s)
        {
            return string.Join(" ", VoicePhraseMatcher.Tokenize(s));
        }
        internal static string NormalizeForDedupe(string s)
        {
            return string.Join(" ", VoicePhraseMatcher.Tokenize(s));
        }
        internal static string NormalizeForSearch(string s)
        {
            return string.Join(" ", VoicePhraseMatcher.Tokenize(s));
        }
        private sealed class MergeState
        {
            public HashSet<string> have;
            internal bool HasPhrase(string phrase, string[] aliases)
            {
                // A command counts as present when its main phrase or any one alias, once
                // normalized, is already in the set. With an empty alias array, only the phrase is
                // checked.
                return have.Contains(NormalizeForMerge(phrase)) || aliases.Any(a => have.Contains(NormalizeForMerge(a)));
            }
            internal void AddPhrase(string phrase, string[] aliases)
            {
                // Both the phrase and every alias are recorded, so a later command that reuses any
                // of them is caught by HasPhrase.
                have.Add(NormalizeForMerge(phrase));
                foreach (var a in aliases) have.Add(NormalizeForMerge(a));
            }
        }
    }
}
