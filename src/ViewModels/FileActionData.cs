/*
 * Immutable value pairing a file path with a FileAction.
 */
using System.IO;
using PrideVio.Models;

namespace PrideVio.ViewModels;

public record FileActionData(string Path, FileAction Action);
