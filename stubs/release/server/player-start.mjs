// Stand-in for the release's player-start.mjs: starts the game with this helper's environment,
// reports {nonce, pid, executable} to the runtime and stays until the game exits.
// Arguments: game path, report path, nonce, then the game's own arguments.
import { spawn } from 'node:child_process';
import fs from 'node:fs';
import path from 'node:path';

const [game, report, nonce, ...args] = process.argv.slice(2);
const child = spawn(game, args, { stdio: 'ignore' });
child.on('spawn', () => {
  fs.writeFileSync(report + '.next', JSON.stringify({ nonce, pid: child.pid, executable: path.resolve(game) }));
  fs.renameSync(report + '.next', report);
});
child.on('error', () => process.exit(1));
child.on('exit', (code) => process.exit(code ?? 1));
