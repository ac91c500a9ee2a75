/*
 * Shared constants for deposit radius, deposit cooldown and a durability ceiling, plus small
 * result enums for deposits.
 */
namespace VikingCraftingQuickDeposit
{
  public static class StorageDefaults
  {
    public const float DepositRadiusMetres = 250f;
    public const double DepositCooldownSeconds = 3.0;
    public const float MaxSerializableDurability = 21474830f;
  }
  public enum DepositAdmission { Accepted, Cooldown, Pending }
  public enum ResultState { Complete, Partial, NoChange, Pending, Failed }
  public enum MagicState { Normal, Enchanted, Unknown }
}
