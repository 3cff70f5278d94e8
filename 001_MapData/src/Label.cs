/*
 * A plain holder for a text string with a numeric id and a row and column position.
 */
namespace MapData;

/// <summary>번호와 위치가 붙은 글자 하나.</summary>
public sealed class Label
{
    public string Text;
    public uint Id;
    public uint Row;
    public uint Column;

    public Label(string text, uint id, uint row, uint column)
    {
        this.Text = text;
        Id = id;
        Row = row;
        Column = column;
    }
}
