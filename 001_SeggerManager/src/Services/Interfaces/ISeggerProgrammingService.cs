/*
 * Runs erase, program-only, verify and EPV operations, each on one nest index.
 */
namespace SeggerManager.Services.Interfaces;

public interface ISeggerProgrammingService
{
	void Erase(int nestIndex);
	void ProgramOnly(int nestIndex);
	void Verify(int nestIndex);
	void EPV(int nestIndex);
}
