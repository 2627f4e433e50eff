/*
 * Turns a DataBag record into immutable account objects. AccountProfile.Read builds a profile
 * whose constructor reads each field by key, with keys and fallback values taken from Messages
 * methods. Nested bags go to StatusInfo.Read, SubscriptionPlan.Read and ContactInfo.Read, and list
 * items go to DirectoryEntry.FromRecord and ConnectionTarget.FromRecord. A null nested bag leaves
 * its property null, and list items that are not DataBags are skipped. Each type is built only
 * through its static Read method and exposes getters only.
 */
using System;
using System.Collections.Generic;
using Core;
using Resources;
using Messages = Resources.Messages;

namespace Annotations;

public sealed class AccountProfile
{
    /// <summary>
    /// Strings without a ?? fallback stay null when GetString returns null, while booleans and ints
    /// fall back to false and 0.
    /// </summary>
    private AccountProfile(DataBag bag)
    {
        this.Identifier = bag.GetString(Messages.eU()) ?? Messages.a();
        this.DisplayName = bag.GetString(Messages.fR()) ?? Messages.fr();
        this.IsEnabled = bag.GetBool(Messages.fS(), false);
        this.Region = bag.GetString(Messages.fs());
        this.Locale = bag.GetString(Messages.fT());
        this.Currency = bag.GetString(Messages.ft());
        this.Email = bag.GetString(Messages.fU());
        this.IsTrial = bag.GetBool(Messages.fu(), false);
        this.Country = bag.GetString(Messages.fV());
        this.IsVerified = bag.GetBool(Messages.fv(), false);
        this.Label = bag.GetString(Messages.fW()) ?? Messages.ds();
        this.RetryCount = bag.GetInt(Messages.fw(), 0);
        this.Reference = bag.GetString(Messages.fX());
        // Reads the raw value instead of using GetBool, so a missing or non-bool entry gives null
        // rather than false, and the three states stay distinct.
        this.OptIn = bag.Get(Messages.fx(), null) is bool optIn ? optIn : (bool?)null;

        var planBag = bag.GetBag(Messages.fY());
        this.Plan = planBag == null ? null : SubscriptionPlan.Read(planBag);

        var statusBag = bag.GetBag(Messages.fy());
        this.Status = statusBag == null ? null : StatusInfo.Read(statusBag);

        this.Limit = bag.GetInt(Messages.fZ(), 0);

        // Only DataBag items are converted, so Devices can be shorter than the stored list, for
        // example two entries from a list of three where one is a string.
        var devices = new List<DirectoryEntry>();
        foreach (object item in bag.GetList(Messages.fz()))
        {
            if (item is DataBag entry)
                devices.Add(DirectoryEntry.FromRecord(entry));
        }
        this.Devices = devices;

        // Sessions follows the same filtering rule as Devices, dropping any item that is not a
        // DataBag.
        var sessions = new List<ConnectionTarget>();
        foreach (object item in bag.GetList(Messages.GA()))
        {
            if (item is DataBag target)
                sessions.Add(ConnectionTarget.FromRecord(target));
        }
        this.Sessions = sessions;

        var contactBag = bag.GetBag(Messages.Ga());
        this.Contact = contactBag == null ? null : ContactInfo.Read(contactBag);

        this.Tags = bag.GetStrings(Messages.GB());
    }

    public string Identifier { get; }

    public string DisplayName { get; }

    public bool IsEnabled { get; }

    public string? Region { get; }

    public string? Locale { get; }

    public string? Currency { get; }

    public string? Email { get; }

    public bool IsTrial { get; }

    public string? Country { get; }

    public bool IsVerified { get; }

    public string Label { get; }

    public int RetryCount { get; }

    public string? Reference { get; }

    public bool? OptIn { get; }

    public SubscriptionPlan? Plan { get; }

    public StatusInfo? Status { get; }

    public int Limit { get; }

    public IReadOnlyList<DirectoryEntry> Devices { get; }

    public IReadOnlyList<ConnectionTarget> Sessions { get; }

    public ContactInfo? Contact { get; }

    public IReadOnlyList<string> Tags { get; }

    /// <summary>
    /// Compares ordinally against Messages.Gb, so a DisplayName that differs only in case gives
    /// false.
    /// </summary>
    public bool IsNamed => string.Equals(DisplayName, Messages.Gb(), StringComparison.Ordinal);

    public static AccountProfile Read(DataBag bag) => new AccountProfile(bag);

    /// <summary>
    /// Linear ordinal scan over Tags, so it returns false when Tags is empty and stops at the first
    /// match.
    /// </summary>
    public bool HasTag(string tag)
    {
        foreach (var t in Tags)
        {
            if (string.Equals(t, tag, StringComparison.Ordinal))
                return true;
        }
        return false;
    }
}

public sealed class StatusInfo
{
    private StatusInfo(int code, string? message)
    {
        this.Code = code;
        this.Message = message;
    }

    public int Code { get; }

    public string? Message { get; }

    /// <summary>
    /// Code falls back to 0 and Message stays null when the bag lacks them.
    /// </summary>
    public static StatusInfo Read(DataBag bag) =>
        new StatusInfo(bag.GetInt(Messages.GC(), 0), bag.GetString(Messages.Gc()));
}

public sealed class ContactInfo
{
    private ContactInfo(string etat, string? street, string? city, string? postalCode, int? number)
    {
        this.Name = etat;
        this.Street = street;
        this.City = city;
        this.PostalCode = postalCode;
        this.Number = number;
    }

    public string Name { get; }

    public string? Street { get; }

    public string? City { get; }

    public string? PostalCode { get; }

    public int? Number { get; }

    public static ContactInfo Read(DataBag bag)
    {
        // A raw Get first tells an absent number apart from a stored 0: absent gives null, while
        // present is read through GetInt.
        int? number = bag.Get(Messages.GD(), null) != null
            ? bag.GetInt(Messages.GD(), 0)
            : (int?)null;
        return new ContactInfo(
            bag.GetString(Messages.Gd()) ?? Messages.GE(),
            bag.GetString(Messages.eu()),
            bag.GetString(Messages.Ge()),
            bag.GetString(Messages.GF()),
            number);
    }
}

public sealed class SubscriptionPlan
{
    private SubscriptionPlan(string planId, int maxUsers, int maxProjects, string? billingCycle, bool autoRenew, string? description)
    {
        this.PlanId = planId;
        this.MaxUsers = maxUsers;
        this.MaxProjects = maxProjects;
        this.BillingCycle = billingCycle;
        this.AutoRenew = autoRenew;
        this.Description = description;
    }

    public string PlanId { get; }

    public int MaxUsers { get; }

    public int MaxProjects { get; }

    public string? BillingCycle { get; }

    public bool AutoRenew { get; }

    public string? Description { get; }

    /// <summary>
    /// AutoRenew falls back to true, unlike the boolean flags read in AccountProfile, which fall
    /// back to false; both counts fall back to 0, and PlanId uses the same Messages.a fallback as
    /// AccountProfile.Identifier.
    /// </summary>
    public static SubscriptionPlan Read(DataBag bag) =>
        new SubscriptionPlan(
            bag.GetString(Messages.ES()) ?? Messages.a(),
            bag.GetInt(Messages.Gf(), 0),
            bag.GetInt(Messages.fc(), 0),
            bag.GetString(Messages.GG()),
            bag.GetBool(Messages.Gg(), true),
            bag.GetString(Messages.GH()));
}
