Describe 'Passing' {
    It 'adds' {
        1 + 1 | Should -Be 2
    }
}
