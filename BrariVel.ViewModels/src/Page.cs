namespace BrariVel.ViewModels;

/// <summary>The main window's pages; one shows at a time.</summary>
public enum Page { SignIn, Home, AddSync, Settings }
