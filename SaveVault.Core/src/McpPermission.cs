/*
 * Two permission levels as plain enum values: Full and ReadOnly.
 */
namespace SaveVault.Core;

public enum McpPermission
{
    Full,
    ReadOnly,
}
