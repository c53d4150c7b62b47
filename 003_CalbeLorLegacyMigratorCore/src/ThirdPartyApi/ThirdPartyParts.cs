namespace CalbeLor.LegacyMigrator.Core.ThirdPartyApi;

// SKELETON (issue 7): the parts used as property types in ThirdPartyDocuments.cs.
public sealed class ThirdPartyAddress { }

public sealed class ThirdPartyParty { }

public sealed class ThirdPartyDocumentLine { }

public sealed class ThirdPartyReceiptHeader { }

public sealed class ThirdPartyAmountEntry { }
