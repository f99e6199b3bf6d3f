// Stand-in for NGUI's widgets and containers: UIWidget, UILabel, UIBasicSprite, UISprite,
// UITexture, NGUIText.Alignment, UIPanel, UIRoot and UIAnchor. Nothing is drawn: the host's
// screen is the text of the labels, toggles and inputs.
using UnityEngine;

public class UIWidget : MonoBehaviour
{
    public enum Pivot
    {
        TopLeft
    }

    public int width = 100;
    public int height = 100;
    public int depth;
    public Color color = Color.white;
    public Pivot pivot;
}

public static class NGUIText
{
    public enum Alignment
    {
        Left,
        Center
    }
}

public class UILabel : UIWidget
{
    public enum Effect
    {
        Outline
    }

    public enum Overflow
    {
        ShrinkContent
    }

    public string text = "";
    public int fontSize = 16;
    public Object ambigiousFont;
    public bool supportEncoding = true;
    public NGUIText.Alignment alignment;
    public Overflow overflowMethod;
    public Effect effectStyle;
    public Color effectColor = Color.black;
    public Vector2 effectDistance = Vector2.one;
}

public class UIBasicSprite : UIWidget
{
    public enum Type
    {
        Sliced
    }

    public Type type;
}

public class UISprite : UIBasicSprite
{
    public Object atlas;
    public string spriteName = "";
}

public class UITexture : UIBasicSprite
{
}

public class UIPanel : MonoBehaviour
{
    public int depth;
    public int originDepth = -1;
}

public class UIRoot : MonoBehaviour
{
}

public class UIAnchor : MonoBehaviour
{
    public enum Side
    {
        Bottom,
        Center
    }

    public Side side = Side.Center;
    public Vector2 pixelOffset;
}
