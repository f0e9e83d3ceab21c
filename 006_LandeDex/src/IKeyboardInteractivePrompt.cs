/// <summary>
/// Asks for answers to the given prompts and returns them as strings.
/// </summary>
internal interface IKeyboardInteractivePrompt
{
    string[] Prompt(string destination, string name, int count, string[] prompts, bool[] echo, string instruction);
}
