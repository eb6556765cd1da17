/*
 * Two row layouts: the whole row acts as a link, or a label plus a link.
 */
namespace ObreZa.Foundation;

public enum LinkRowStyle
{
    RowIsLink,
    LabelAndLink
}
