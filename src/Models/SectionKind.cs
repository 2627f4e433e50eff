namespace Models
{
	// A Section's kind. Access.UploadSource's first three members must line up with these.
	public enum SectionKind
	{
		RecordSection,
		EncryptedBlob,
		ContactList
	}
}
