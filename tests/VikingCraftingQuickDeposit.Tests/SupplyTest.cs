using System.IO;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace VikingCraftingQuickDeposit.Tests
{
    /// <summary>What the restock and rules tests share: the rules window, a chest's controls and the saved config.</summary>
    public abstract class SupplyTest : HostTest
    {
        /// <summary>Ctrl+F, then the "Deposit & restock rules" tab.</summary>
        protected static void OpenRules()
        {
            Engine.Press(KeyCode.F, KeyCode.LeftControl); Engine.Frames(2);
            GUI.Click("Deposit & restock rules"); Engine.Frames(2);
        }
        /// <summary>Types a restock total into a row's field (0 is the filter) and clicks that row's Save.</summary>
        protected static void SaveTarget(int row, string total)
        {
            GUI.Type(row + 1, total); Engine.Frame();
            GUI.Click("Save", row); Engine.Frame();
        }
        protected static GUIControl Control(string kind, string text, int occurrence = 0) => GUI.Screen.Where(c => c.Kind == kind && c.Text == text).ElementAt(occurrence);
        /// <summary>Opens the chest as the player and clicks one of the rule buttons under it.</summary>
        protected void ClickChestRule(Container chest, string button)
        {
            chest.Interact(Player, false, false); Engine.Frames(2);
            Assert.True(Engine.Objects.Single(g => g.name == button).GetComponent<Button>().Click());
            InventoryGui.instance.Hide(); Engine.Frames(2);
        }
    }
}
