Describe 'Failing' {
    It 'compares' {
        'a' | Should -Be 'b'
    }
}
