// Stand-in for the game's Hud and build menu (Hud, BuildUi, BuildUiPieceButton): the category tabs,
// the piece list, the crosshair hover text and the requirements display, built as plain uGUI objects.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using GUIFramework;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Object = UnityEngine.Object;

internal static class StubUi
{
    public static RectTransform Rect(string name, Transform parent, Vector2 position, Vector2 size)
    {
        var rt = (RectTransform)new GameObject(name, typeof(RectTransform)).transform;
        rt.SetParent(parent, false);
        rt.anchoredPosition = position;
        rt.sizeDelta = size;
        return rt;
    }

    public static TMP_Text Text(Transform parent, string name, string text)
    {
        var label = Rect(name, parent, Vector2.zero, new Vector2(160f, 30f)).gameObject.AddComponent<TextMeshProUGUI>();
        label.text = text;
        return label;
    }

    public static Button Button(Transform parent, string name, string text, Action onClick)
    {
        Button b = Rect(name, parent, Vector2.zero, new Vector2(160f, 30f)).gameObject.AddComponent<Button>();
        Text(b.transform, "Text", text);
        b.onClick.AddListener(() => onClick());
        return b;
    }

    public static void Clear(Transform t)
    {
        foreach (Transform child in t) Object.Destroy(child.gameObject);
    }

    public static PieceTable Table => Player.m_localPlayer != null ? Player.m_localPlayer.m_buildPieces : null;
}

public class Hud : MonoBehaviour
{
    public static Hud instance;
    public GameObject m_pieceSelectionWindow;
    public GameObject[] m_pieceCategoryTabs;
    public RectTransform m_pieceListRoot;
    public TMP_Text m_hoverName;
    public GameObject m_buildHud;
    public GameObject[] m_requirementItems;
    private string m_shownPieces;

    /// <summary>Builds the Hud: one category tab for each category of the largest piece table, in a tab row under a tab backdrop in the piece selection window.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake()
    {
        instance = this;
        m_hoverName = StubUi.Text(StubUi.Rect("Crosshair", transform, Vector2.zero, new Vector2(40f, 40f)), "HoverName", "");
        m_buildHud = StubUi.Rect("BuildHud", transform, Vector2.zero, new Vector2(400f, 100f)).gameObject;
        RectTransform requirements = StubUi.Rect("Requirements", m_buildHud.transform, new Vector2(0f, -60f), new Vector2(300f, 60f));
        m_requirementItems = Enumerable.Range(0, 4).Select(i => StubUi.Text(requirements, "Requirement" + i, "").gameObject).ToArray();

        m_pieceSelectionWindow = StubUi.Rect("PieceSelection", transform, Vector2.zero, new Vector2(800f, 600f)).gameObject;
        StubUi.Rect("Bkg", m_pieceSelectionWindow.transform, Vector2.zero, new Vector2(800f, 600f)).gameObject.AddComponent<Image>();
        RectTransform tabBkg = StubUi.Rect("TabBkg", m_pieceSelectionWindow.transform, new Vector2(0f, 250f), new Vector2(800f, 80f));
        RectTransform tabRow = StubUi.Rect("Tabs", tabBkg, new Vector2(0f, 0f), new Vector2(800f, 30f));
        tabRow.gameObject.AddComponent<HorizontalLayoutGroup>();
        StubUi.Text(tabBkg, "CategoryHint", "Choose a category");
        tabBkg.Find("CategoryHint").localPosition = new Vector3(0f, -30f, 0f);
        m_pieceListRoot = StubUi.Rect("PieceList", m_pieceSelectionWindow.transform, Vector2.zero, new Vector2(760f, 400f));

        int count = Resources.FindObjectsOfTypeAll<PieceTable>().Select(t => t.m_categories.Count).DefaultIfEmpty(0).Max();
        m_pieceCategoryTabs = new GameObject[count];
        for (int i = 0; i < count; i++)
        {
            GameObject tab = StubUi.Rect("Tab" + i, tabRow, Vector2.zero, new Vector2(120f, 30f)).gameObject;
            StubUi.Text(tab.transform, "Text", "");
            tab.AddComponent<UIInputHandler>().m_onLeftDown = OnLeftClickCategory;
            m_pieceCategoryTabs[i] = tab;
        }
        m_pieceSelectionWindow.SetActive(false);
    }

    private void OnDestroy() => instance = instance == this ? null : instance;

    private void Update()
    {
        // Only the crosshair and the build display are refreshed here; the game's Hud also updates
        // its other panels each frame.
        Player player = Player.m_localPlayer;
        UpdateCrosshair(player);
        UpdateBuild(player, false);
    }

    private void OnLeftClickCategory(UIInputHandler ih)
    {
        int index = Array.IndexOf(m_pieceCategoryTabs, ih.gameObject);
        PieceTable table = StubUi.Table;
        if (table != null && index >= 0 && index < table.m_categories.Count) table.m_selectedCategory = table.m_categories[index];
    }

    /// <summary>The crosshair's hover text: the hovered piece's name.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateCrosshair(Player player)
    {
        Piece hovered = player != null ? player.m_hoveringPiece : null;
        m_hoverName.text = hovered != null ? Localization.instance.Localize(hovered.m_name) : "";
    }

    /// <summary>Shows the table's categories on the tabs, the selected category's pieces and the chosen piece's requirements.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateBuild(Player player, bool forceUpdateAllBuildStatuses)
    {
        PieceTable table = StubUi.Table;
        bool building = table != null && player.m_rightItem != null && player.m_rightItem.m_shared.m_buildPieces == table;
        Piece selected = building ? table.m_selectedPiece : null;
        m_buildHud.SetActive(selected != null);
        for (int i = 0; i < m_requirementItems.Length; i++)
        {
            bool shown = selected != null && i < selected.m_resources.Length && selected.m_resources[i].m_resItem != null;
            m_requirementItems[i].SetActive(shown);
            if (shown) m_requirementItems[i].GetComponent<TMP_Text>().text = Localization.instance.Localize(selected.m_resources[i].m_resItem.m_itemData.m_shared.m_name) + " " + selected.m_resources[i].m_amount;
        }
        if (!building || !m_pieceSelectionWindow.activeSelf) return;
        for (int i = 0; i < m_pieceCategoryTabs.Length; i++)
        {
            m_pieceCategoryTabs[i].SetActive(i < table.m_categories.Count);
            if (i < table.m_categoryLabels.Count) m_pieceCategoryTabs[i].GetComponentInChildren<TMP_Text>(true).text = table.m_categoryLabels[i];
        }
        List<Piece> pieces = table.GetPiecesInSelectedCategory();
        string shownPieces = string.Join("|", pieces.Select(p => p.GetInstanceID()));
        if (shownPieces == m_shownPieces && m_pieceListRoot.childCount == pieces.Count) return;
        m_shownPieces = shownPieces;
        StubUi.Clear(m_pieceListRoot);
        foreach (Piece p in pieces) StubUi.Text(m_pieceListRoot, "Piece", Localization.instance.Localize(p.m_name));
    }
}

public class BuildUiPieceButton : MonoBehaviour
{
    private List<string> m_localizedSearchTerms = new List<string>();
    public Piece Piece { get; set; }
    public IReadOnlyList<string> SearchTerms => m_localizedSearchTerms;

    /// <summary>Lower-case search terms from the piece's name and its requirements' item names.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RefreshSearchTerm()
    {
        m_localizedSearchTerms.Clear();
        m_localizedSearchTerms.Add(Localization.instance.Localize(Piece.m_name).ToLowerInvariant());
        foreach (Piece.Requirement req in Piece.m_resources) m_localizedSearchTerms.Add(Localization.instance.Localize(req.m_resItem.m_itemData.m_shared.m_name).ToLowerInvariant());
    }
}

public class BuildUi : MonoBehaviour
{
    public static BuildUi instance;
    private List<IPieceList> m_pieceLists;
    private RectTransform m_tabContainer;
    private List<Button> m_tabButtons = new List<Button>();
    private TabHandler m_tabHandler;
    private GameObject m_root;
    private RectTransform m_tagContainer;
    private RectTransform m_pieceContainer;
    private int m_selectedList;
    private int m_selectedTag;

    /// <summary>Builds the menu: a tab for each piece list, then the selected list's tags and pieces.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake()
    {
        instance = this;
        m_pieceLists = new List<IPieceList> { new ByUsagePieceList() };
        m_root = StubUi.Rect("BuildMenu", transform, Vector2.zero, new Vector2(900f, 700f)).gameObject;
        m_tabContainer = StubUi.Rect("ListTabs", m_root.transform, new Vector2(0f, 320f), new Vector2(900f, 40f));
        m_tabHandler = m_tabContainer.gameObject.AddComponent<TabHandler>();
        for (int i = 0; i < m_pieceLists.Count; i++)
        {
            int index = i;
            Button b = StubUi.Button(m_tabContainer, "ListTab" + i, m_pieceLists[i].DisplayName, () => SelectPieceList(index, false));
            m_tabButtons.Add(b);
            m_tabHandler.m_tabs.Add(new TabHandler.Tab { m_button = b, m_default = i == 0 });
        }
        m_tagContainer = StubUi.Rect("Tags", m_root.transform, new Vector2(0f, 270f), new Vector2(900f, 40f));
        m_pieceContainer = StubUi.Rect("Pieces", m_root.transform, Vector2.zero, new Vector2(900f, 500f));
    }

    private void Start() => m_root.SetActive(false);

    private void OnDestroy() => instance = instance == this ? null : instance;

    public bool IsOpen => m_root.activeSelf;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OpenBuildMenu()
    {
        m_root.SetActive(true);
        SelectPieceList(m_selectedList, false);
    }

    public void CloseBuildMenu() => m_root.SetActive(false);

    public void SelectPieceList(int index, bool keepTag)
    {
        m_selectedList = Mathf.Clamp(index, 0, m_pieceLists.Count - 1);
        if (!keepTag) m_selectedTag = 0;
        Rebuild();
    }

    private void Rebuild()
    {
        StubUi.Clear(m_tagContainer);
        StubUi.Clear(m_pieceContainer);
        IPieceList list = m_pieceLists[m_selectedList];
        for (int t = 0; list.ShowTags && t < list.TagCount; t++)
        {
            int tag = t;
            StubUi.Button(m_tagContainer, "Tag" + t, list.GetTagDisplayName(t), () =>
            {
                m_selectedTag = tag;
                Rebuild();
            });
        }
        PieceTable table = StubUi.Table;
        if (table == null) return;
        var pieces = new List<Piece>();
        list.GetAvailablePiecesWithTag(list.TagCount > 0 ? list.GetTagIdByIndex(m_selectedTag) : 0, table, pieces);
        foreach (Piece p in pieces)
        {
            Button b = StubUi.Button(m_pieceContainer, "PieceButton", Localization.instance.Localize(p.m_name), () => Player.m_localPlayer.SetSelectedPiece(p));
            BuildUiPieceButton pb = b.gameObject.AddComponent<BuildUiPieceButton>();
            pb.Piece = p;
            pb.RefreshSearchTerm();
        }
    }
}
