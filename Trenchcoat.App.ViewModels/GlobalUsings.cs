// ReactiveUI 26, the version ReactiveUI.Avalonia 12.1.6 brings, gives its commands RxVoid where
// earlier versions used System.Reactive's Unit; the view models keep the name Unit for it.
global using Unit = ReactiveUI.Primitives.RxVoid;
