using System.Runtime.CompilerServices;
namespace Mimerel.Windows;
/// <summary>
/// TextBox.PlaceholderText does not exist in .NET Framework 4.8: the text is kept per box, and
/// FieldHost shows it while the box is empty.
/// </summary>
static class PlaceholderTexts
{
    static readonly ConditionalWeakTable<TextBox,string> texts=new();
    extension(TextBox box){public string PlaceholderText{get=>texts.TryGetValue(box,out var text)?text:"";set{texts.Remove(box);texts.Add(box,value);}}}
}
