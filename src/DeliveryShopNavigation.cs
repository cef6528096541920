/*
 * Index arithmetic for moving a cursor over a paged grid two columns wide with a footer row
 * outside it. Move updates page, index and footer through ref parameters: negative y goes down,
 * positive y goes up, and x steps sideways, crossing pages at row edges.
 */
using System;

#nullable disable
/// <summary>Deterministic 2x2 navigation inside paged catalog sections.</summary>
public static class DeliveryShopNavigation
{
  /// <summary>
  /// Ceiling division floored at one page: 5 items in pages of 4 give 2 pages, and 0 items give 1.
  /// </summary>
  public static int PageCount(int total, int size) => Math.Max(1, (total + size - 1) / size);

  /// <summary>Moves within a paged 2x2 catalog.</summary>
  public static void Move(
    int x,
    int y,
    int total,
    int size,
    ref int page,
    ref int index,
    ref bool footer,
    bool footerAtTop = false)
  {
    int count = Math.Max(0, Math.Min(size, total - page * size));
    if (count == 0)
    {
      footer = true;
    }
    else
    {
      index = Math.Max(0, Math.Min(index, count - 1));
      if (footer)
      {
        if (footerAtTop)
        {
          if (y < 0)
          {
            footer = false;
            index = 0;
          }
        }
        else if (y > 0)
          footer = false;
      }
      else if (y < 0)
      {
        int below = index + 2;
        // Compares rows: with count 3, index 1 moves down to 2, but index 2 has no row below and
        // goes to the footer.
        if (below / 2 > (count - 1) / 2)
        {
          if (footerAtTop)
            return;
          footer = true;
        }
        else
          index = Math.Min(below, count - 1);
      }
      else if (y > 0)
      {
        if (footerAtTop && index < 2)
          footer = true;
        else
          index = Math.Max(index % 2, index - 2);
      }
      else
      {
        if (x == 0)
          return;
        int beside = index + x;
        if (beside >= 0 && beside < count && beside / 2 == index / 2)
        {
          index = beside;
        }
        else
        {
          int nextPage = page + x;
          if (nextPage < 0 || nextPage >= DeliveryShopNavigation.PageCount(total, size))
            return;
          page = nextPage;
          count = Math.Min(size, total - page * size);
          // Entering a new page keeps the row, landing on column 0 when moving right and column 1
          // when moving left, clamped to the page's last item.
          index = Math.Min(index / 2 * 2 + (x < 0 ? 1 : 0), count - 1);
        }
      }
    }
  }
}
