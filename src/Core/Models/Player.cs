namespace AionDpsMeter.Core.Models;

/// <summary>A party member's profile (CurrentPartyMember).</summary>
public sealed class Player
{
}
