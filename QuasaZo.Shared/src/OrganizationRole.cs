/*
 * Three organization roles with fixed numbers; an uninitialized value equals Owner.
 */
namespace QuasaZo.Shared;

public enum OrganizationRole
{
    Owner = 0,
    Member = 1,
    Viewer = 2
}
