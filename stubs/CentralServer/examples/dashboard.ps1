@{ type = 'page'; title = 'Example'; children = @(@{ type = 'text'; text = 'Hello' }) }
