// Stand-in for the game's ship terminal (Assembly-CSharp): keywords, nodes, and a plain parser that turns a typed
// sentence into a node (a verb with a noun, a noun with its default verb, a special keyword, or confirm/deny when
// the shown node offers options), then shows it and applies a moon reroute when it is confirmed and affordable.
using System;
using System.Collections.Generic;
using UnityEngine;

[Serializable]
public class CompatibleNoun
{
    public TerminalKeyword noun;
    public TerminalNode result;
    public CompatibleNoun() { }
    public CompatibleNoun(TerminalKeyword noun, TerminalNode result) { this.noun = noun; this.result = result; }
}

public class TerminalKeyword : ScriptableObject
{
    public string word = "";
    public bool isVerb;
    public CompatibleNoun[] compatibleNouns = new CompatibleNoun[0];
    public TerminalNode specialKeywordResult;
    public TerminalKeyword defaultVerb;
    public bool accessTerminalObjects;
}

public class TerminalNode : ScriptableObject
{
    public string displayText = "";
    public string terminalEvent = "";
    public bool clearPreviousText;
    public int maxCharactersToType = 25;
    public int buyItemIndex = -1;
    public int buyRerouteToMoon = -1;
    public int displayPlanetInfo = -1;
    public int itemCost;
    public bool isConfirmationNode;
    public bool overrideOptions;
    public bool acceptAnything;
    public CompatibleNoun[] terminalOptions = new CompatibleNoun[0];
}

public class TerminalNodesList : ScriptableObject
{
    public TerminalKeyword[] allKeywords = new TerminalKeyword[0];
    public List<TerminalNode> specialNodes = new List<TerminalNode>();
}

public class Terminal : MonoBehaviour
{
    public TerminalNodesList terminalNodes;
    public SelectableLevel[] moonsCatalogueList = new SelectableLevel[0];
    public int groupCredits = 60;
    public TerminalNode currentNode;
    public string currentText = "";
    public string inputText = "";
    public bool terminalInUse;

    // Shown for a word nobody knows, for a reroute that can't be paid, and for one while landed.
    public TerminalNode unknownWordNode;
    public TerminalNode notEnoughCreditsNode;
    public TerminalNode cannotRouteWhileLandedNode;

    private void Awake()
    {
        if (terminalNodes == null) terminalNodes = ScriptableObject.CreateInstance<TerminalNodesList>();
    }

    // The player presses enter on the typed line.
    public void OnSubmit()
    {
        TerminalNode node = ParsePlayerSentence();
        if (node != null) LoadNewNode(node);
        inputText = "";
    }

    private TerminalNode ParsePlayerSentence()
    {
        string[] words = (inputText ?? "").Trim().ToLowerInvariant()
            .Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
        if (words.Length == 0) return null;

        if (currentNode != null && currentNode.terminalOptions != null && currentNode.terminalOptions.Length > 0)
        {
            TerminalNode pending = currentNode;
            currentNode = null;
            foreach (CompatibleNoun option in pending.terminalOptions)
                if (option?.noun != null && Matches(option.noun.word, words[0])) return option.result;
            return unknownWordNode;
        }

        TerminalKeyword first = ParseWord(words[0]);
        if (first == null) return unknownWordNode;
        if (first.isVerb)
        {
            if (words.Length < 2) return first.specialKeywordResult ?? unknownWordNode;
            TerminalKeyword noun = ParseWord(words[1]);
            return NounResult(first, noun) ?? unknownWordNode;
        }
        if (first.specialKeywordResult != null) return first.specialKeywordResult;
        if (first.defaultVerb != null) return NounResult(first.defaultVerb, first) ?? unknownWordNode;
        return unknownWordNode;
    }

    private static TerminalNode NounResult(TerminalKeyword verb, TerminalKeyword noun)
    {
        if (verb?.compatibleNouns == null || noun == null) return null;
        foreach (CompatibleNoun n in verb.compatibleNouns)
            if (n != null && n.noun == noun) return n.result;
        return null;
    }

    private static bool Matches(string keyword, string typed)
    {
        if (string.IsNullOrEmpty(keyword)) return false;
        keyword = keyword.ToLowerInvariant();
        return keyword == typed || (typed.Length >= 3 && keyword.StartsWith(typed, StringComparison.Ordinal));
    }

    private TerminalKeyword ParseWord(string typed)
    {
        if (terminalNodes?.allKeywords == null) return null;
        foreach (TerminalKeyword k in terminalNodes.allKeywords)
            if (k != null && k.word != null && k.word.ToLowerInvariant() == typed) return k;
        foreach (TerminalKeyword k in terminalNodes.allKeywords)
            if (k != null && Matches(k.word, typed)) return k;
        return null;
    }

    public void LoadNewNode(TerminalNode node)
    {
        if (node == null) return;
        if (node.buyRerouteToMoon >= 0)
        {
            TerminalNode refused = LoadNewNodeIfAffordable(node);
            if (refused != null) node = refused;
        }
        currentText = TextPostProcess(node.displayText, node);
        currentNode = node.terminalOptions != null && node.terminalOptions.Length > 0 ? node : null;
        Debug.Log("[Terminal] " + currentText);
    }

    // Returns the node to show instead when the reroute can't happen, else pays and reroutes (null).
    private TerminalNode LoadNewNodeIfAffordable(TerminalNode node)
    {
        StartOfRound sor = StartOfRound.Instance;
        if (sor == null) return null;
        if (!sor.inShipPhase) return cannotRouteWhileLandedNode ?? unknownWordNode;
        if (groupCredits < node.itemCost) return notEnoughCreditsNode ?? unknownWordNode;
        groupCredits -= node.itemCost;
        sor.ChangeLevelServerRpc(node.buyRerouteToMoon, groupCredits);
        return null;
    }

    private string TextPostProcess(string text, TerminalNode node)
    {
        text ??= "";
        StartOfRound sor = StartOfRound.Instance;
        if (node.displayPlanetInfo >= 0 && sor != null && node.displayPlanetInfo < sor.levels.Length)
        {
            SelectableLevel level = sor.levels[node.displayPlanetInfo];
            string weather = level.currentWeather == LevelWeatherType.None ? "mild weather" : level.currentWeather.ToString();
            text = text.Replace("[currentPlanetTime]", weather);
        }
        foreach (SelectableLevel level in moonsCatalogueList)
        {
            if (level == null) continue;
            string name = level.PlanetName;
            int space = name.IndexOf(' ');
            string shortName = space >= 0 ? name.Substring(space + 1) : name;
            string weather = level.currentWeather == LevelWeatherType.None ? "" : " (" + level.currentWeather + ")";
            text = ReplaceFirstAfter(text, "* " + shortName + " [planetTime]", "* " + shortName + weather);
        }
        // This stub always fills [companyBuyingPercent] with a fixed 30%. The game's terminal
        // shows the round controller's current company buying rate instead.
        return text.Replace("[planetTime]", "")
                   .Replace("[totalCost]", "$" + node.itemCost)
                   .Replace("[playerCredits]", "$" + groupCredits)
                   .Replace("[companyBuyingPercent]", "30%");
    }

    private static string ReplaceFirstAfter(string text, string find, string with)
    {
        int at = text.IndexOf(find, StringComparison.Ordinal);
        return at < 0 ? text : text.Substring(0, at) + with + text.Substring(at + find.Length);
    }
}
