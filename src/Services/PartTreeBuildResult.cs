/*
 * Bundles the built part tree with the issues found building it.
 */
using BRAVANIA.Equipment.Parts;

namespace Plugin.Platform.Equipment.Services;

internal sealed record PartTreeBuildResult(
    PartTree Tree,
    BindingValidationReport Report);
