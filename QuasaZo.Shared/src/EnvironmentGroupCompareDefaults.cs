/*
 * Chooses which two members of an environment group are compared. Members are ordered by
 * SortOrder, and both requested indices are clamped into range. When the indices collide, the
 * right side is moved to another member where the group has one.
 */
namespace QuasaZo.Shared;

public static class EnvironmentGroupCompareDefaults
{
    /// <summary>
    /// Resolves CompareSites left/right indices to configured site keys (prod vs first dev when available).
    /// </summary>
    public static (string LeftSiteKey, string RightSiteKey) ResolvePair(
        EnvironmentGroupDefinition group,
        int leftMemberIndex,
        int rightMemberIndex)
    {
        var members = group.Members.OrderBy(m => m.SortOrder).ToList();
        if (members.Count == 0)
        {
            // An empty group throws, because there is no site to return.
            throw new InvalidOperationException("Group has no members.");
        }

        // For example, with 3 members and requested indices 5 and 9, both clamp to 2. The right
        // index then becomes 0, so the result is members 2 and 0.
        leftMemberIndex = Math.Clamp(leftMemberIndex, 0, members.Count - 1);
        rightMemberIndex = Math.Clamp(rightMemberIndex, 0, members.Count - 1);
        if (leftMemberIndex == rightMemberIndex && members.Count > 1)
        {
            // A single-member group returns the same site key on both sides.
            rightMemberIndex = leftMemberIndex == 0 ? 1 : 0;
        }

        return (members[leftMemberIndex].SiteKey, members[rightMemberIndex].SiteKey);
    }
}
