// Stand-in for the DevExpress WPF suite: XAML namespace mappings.
