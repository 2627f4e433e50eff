namespace Advisor
{
	// A template segment's kind; formerly TemplateToken (DemandPlanner); GivenName = Primary, FamilyName = Secondary.
	public enum SegmentKind
	{
		None,
		Literal,
		Counter,
		Year,
		Primary,
		Secondary,
		Initial,
		Invalid
	}
}
