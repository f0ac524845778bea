/*
 * Keeps a list of stock credits on an account's materials, holding at most one entry per id.
 */
using RokAccountNotes.Models;
using System;
using System.Linq;

namespace RokAccountNotes.Services;

public sealed record MaterialStockCredit(
    string Id,
    DateTimeOffset AtUtc,
    string Title,
    string Balance,
    int Amount
)
{
    public static void Add(AccountSettings account,
        string id,
        DateTimeOffset at,
        string title,
        string balance,
        int amount)
    {
        // Non-positive amounts are dropped, and a repeated id keeps only its first entry.
        if (amount <= 0
            || account.Materials.StockCredits.Any(c => c.Id == id))
            return;
        account.Materials.StockCredits.Add(
            new MaterialStockCredit(id, at, title, balance, amount));
    }
}
