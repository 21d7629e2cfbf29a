// Stand-in for the game's own types that the plugin uses: items, crafting stations, requirements and
// recipes, holding their fields only. The game itself is not rebuilt.
public class ItemDrop : UnityEngine.MonoBehaviour
{
}

public class CraftingStation : UnityEngine.MonoBehaviour
{
    public bool m_upgrader;
}

public class Piece : UnityEngine.MonoBehaviour
{
    public class Requirement
    {
        public ItemDrop m_resItem;
        public int m_amount;
        public int m_amountPerLevel;
        public bool m_recover;
    }
}

public class Recipe : UnityEngine.Object
{
    public ItemDrop m_item;
    public int m_amount;
    public bool m_enabled = true;
    public CraftingStation m_craftingStation;
    public int m_minStationLevel;
    public bool m_requireOnlyOneIngredient;
    public Piece.Requirement[] m_resources;
}
