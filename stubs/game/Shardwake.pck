Shardwake base pack stand-in
