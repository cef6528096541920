using System;

#nullable disable
/// <summary>Deterministic 2x2 navigation inside paged catalog sections.</summary>
public static class DeliveryShopNavigation
{
  /// <summary>
  /// Ceiling division with a minimum of one page: 5 items in pages of 4 give 2, and 0 items give 1.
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
    // Item count on the current page: with 6 items, size 4, page 1, there are 2.
    int num1 = Math.Max(0, Math.Min(size, total - page * size));
    // An empty page leaves only the footer to select.
    if (num1 == 0)
    {
      footer = true;
    }
    else
    {
      index = Math.Max(0, Math.Min(index, num1 - 1));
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
        int num2 = index + 2;
        // Row check: index + 2 falling below the last row either enters the bottom footer or does
        // nothing when the footer sits on top.
        if (num2 / 2 > (num1 - 1) / 2)
        {
          if (footerAtTop)
            return;
          footer = true;
        }
        else
          index = Math.Min(num2, num1 - 1);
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
        int num3 = index + x;
        // Sideways moves stay on the same row; leaving the row turns the page instead.
        if (num3 >= 0 && num3 < num1 && num3 / 2 == index / 2)
        {
          index = num3;
        }
        else
        {
          int num4 = page + x;
          if (num4 < 0 || num4 >= DeliveryShopNavigation.PageCount(total, size))
            return;
          page = num4;
          num1 = Math.Min(size, total - page * size);
          // Keeps the row and enters at the near column: going left lands in the right column,
          // going right in the left one, clamped to the items on that page.
          index = Math.Min(index / 2 * 2 + (x < 0 ? 1 : 0), num1 - 1);
        }
      }
    }
  }
}
