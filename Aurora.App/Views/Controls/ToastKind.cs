namespace Aurora.App.Views.Controls;

/// <summary>右上角提示的类型，决定提示的底色。</summary>
public enum ToastKind { Info, Success, Warning, Error }
