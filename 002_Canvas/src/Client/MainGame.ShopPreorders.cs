/*
 * Counts how many of twenty indexed preorder slots in a JSON object hold a nonzero integer,
 * returning zero for empty, unparsable or non-object input.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using b;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace Client;

public partial class MainGame : Game
{
	[DllImport("user32.dll", EntryPoint = "GetWindowThreadProcessId")]
	private static extern uint GetWindowThreadProcessId(nint hWnd, out uint processId);

	private static int CountPreorderEntries(string json)
	{
		if (string.IsNullOrEmpty(json))
		{
			return 0;
		}
		try
		{
			using (JsonDocument document = JsonDocument.Parse(json))
			{
				JsonElement root = document.RootElement;
				if (root.ValueKind != JsonValueKind.Object)
				{
					return 0;
				}
				int total = 0;
				// Checks keys preorder[0] through preorder[19]; values 3, 0 and 5 in the first
				// slots count as 2.
				for (int i = 0; i < 20; i++)
				{
					if (TryGetIntProperty(document.RootElement, $"preorder[{i}]", out var count) && count != 0)
					{
						total++;
					}
				}
				return total;
			}
		}
		catch
		{
			// Malformed JSON yields zero instead of throwing.
			return 0;
		}
	}

}
