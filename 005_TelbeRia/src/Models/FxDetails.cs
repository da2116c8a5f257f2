/*
 * Holds an effect's type, description, numeric id and composite flag, all fixed at construction,
 * plus a settable list of processing modes and an initially empty ApoInfo list.
 */
using Microsoft.Extensions.Logging;
using System;
using System.CodeDom;
using System.Collections.Generic;
using ElraBex.Helper;

namespace TelbeRia.Models;

public class FxDetails
{
    public FxType Type { get; }
    public string Description { get; }
    public int Id { get; }
    public List<string>? ProcessingModes { get; set; }
    public bool IsComposite { get; }
    public List<ApoInfo> AvailableApos { get; } = new();

    public FxDetails(FxType type, string description, int id, bool isComposite)
    {
        Type = type;
        Description = description;
        Id = id;
        IsComposite = isComposite;
    }
}
