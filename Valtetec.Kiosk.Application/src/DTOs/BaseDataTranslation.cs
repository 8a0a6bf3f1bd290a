/*
 * Abstract base for translation DTOs, holding one integer language value.
 */
using System.Text.Json.Serialization;

namespace Valtetec.Kiosk.Application.DTOs;

public abstract class BaseDataTranslation
{
    public int Language { get; set; }
}
