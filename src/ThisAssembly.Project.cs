using System.Reflection;

[System.CodeDom.Compiler.GeneratedCodeAttribute("Nerdbank.GitVersioning.Tasks", "3.6.139.59561")]
[System.Diagnostics.CodeAnalysis.ExcludeFromCodeCoverage]
internal static partial class ThisAssembly
{
	/// <summary>
	/// The version number for all files in this project and all projects that reference it.
	/// </summary>
	internal const string AssemblyVersion = "2.16.0.0";

	/// <summary>
	/// The file version for all files in this project.
	/// </summary>
	internal const string AssemblyFileVersion = "2.16.1.1";

	/// <summary>
	/// The informational version of all files in this project and all projects that reference it.
	/// </summary>
	internal const string AssemblyInformationalVersion = "2.16.1.1+53f9e92aa0";

	/// <summary>
	/// The name of the project.
	/// </summary>
	internal const string AssemblyName = "TALDAREN.Unit.RuntimeValue.Abstractions";

	/// <summary>
	/// The full title of the project.
	/// </summary>
	internal const string AssemblyTitle = "TALDAREN.Unit.RuntimeValue.Abstractions";

	/// <summary>
	/// The configuration the project was built with.
	/// </summary>
	internal const string AssemblyConfiguration = "Release";

	/// <summary>
	/// The commit ID from the source control from which this assembly was built.
	/// </summary>
	/// <value>Will be empty if the assembly was not built from a git repository, or git was not installed.</value>
	internal const string GitCommitId = "53f9e92aa0d7ef3e0de5c8ef7836f2865cc098e7";

	/// <summary>
	/// The commit date from the source control from which this assembly was built.
	/// </summary>
	internal static readonly System.DateTime GitCommitDate = new System.DateTime(638584512980000000, System.DateTimeKind.Utc);

	internal const string RootNamespace = "TALDAREN.Unit.RuntimeValue.Abstractions";
	internal const bool IsPublicRelease = true;
	internal const bool IsPrerelease = false;
}
