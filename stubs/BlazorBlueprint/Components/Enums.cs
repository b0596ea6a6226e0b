// Stands in for the BlazorBlueprint component library, which the NuGet registry does not serve.
namespace BlazorBlueprint.Components;

public enum ButtonVariant { Default, Outline, Ghost, Secondary, Destructive }

// Small and Sm are the same size.
public enum ButtonSize { Default, Small, Sm }

public enum BadgeVariant { Default, Secondary, Outline, Destructive, Success, Warning }

public enum InputType { Text, Password, Email, Number }

// When an input reports its value: on change (leaving the field) or on every keystroke.
public enum UpdateTiming { OnChange, Immediate }

public enum DialogSize { Medium }
