using System.Runtime.InteropServices;

namespace RalneRex.TestComplete15.Hook
{
[ComVisible(true)]
public enum NMSchema
{
  Index,                            // (Parent.Type, Index)
  Name,                             // (Parent.Type, Name)
  Type_Text,                        // (Type, Text)
  Type_Text_Index,                  // (Type, Text, Index)
  Type_Index,
  Type_NativeText,                  // (Type, NativeText)
  Type_NativeText_Index,            // (Type, NativeText, Index)
  Type_UnicodeString,
  Type_UnicodeString_Index,
  Type_GroupName_Text,              // (Type, Group.Name, Text)
  Type_GroupName_Text_Index,        // (Type, Group.Name, Text, Index)
  Type_DisplayMemberPath,           // (Type, DisplayMemberPath)
  Uid,                              // (Uid)
  Type,                             // (Type)
  AutomationId,                     // (AutomationId)
  /// <summary>
  /// Alias of AutomationId (14) that marks the last valid schema. Move it when appending a member.
  /// </summary>
  LastNMSchema = AutomationId,
  /// <summary>
  /// Sentinel placed outside the valid 0..14 range.
  /// </summary>
  NoSchema = -1
};
}
