namespace Advisor
{
	// A template segment's kind; formerly TemplateToken (DemandPlanner); GivenName = Primary, FamilyName = Secondary, Initial = Primary (the given name's part, one letter long).
	public enum SegmentKind
	{
		None,
		Literal,
		Counter,
		Year,
		Primary,
		Secondary,
		Invalid,
		Initial = Primary
	}
}
